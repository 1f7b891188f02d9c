/*
 * Exposes MCP tools that create, update, delete and list the option legs of a LegGroup, all
 * through the injected database service. Invalid input is reported as an error result string built
 * by SYSAFEN_ToolResult, and the tools make no database call in that case. CreateLeg and UpdateLeg
 * apply the same sign rule to the Delta and Leg-to-Leg criteria: a put stores negative values and
 * a call stores positive ones. UpdateLeg reads the stored leg so that it can apply this rule to a
 * partial update. The quick_* tools check a delta or offset and then call CreateLeg with a fixed
 * side, option type and criterion, so they pass through its validation as well. A Leg-to-Leg leg
 * names its reference leg by depend_leg_id, so the reference leg has to be created first to get
 * that id.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// These are MCP tools for creating, changing, deleting and listing legs of a LegGroup. Each tool
/// returns a result string built by SYSAFEN_ToolResult rather than throwing for bad input.
/// </summary>
[McpServerToolType]
public class SYSAFEN_LegTools
{
    /// <summary>
    /// Holds the database service that every tool here uses to read and write legs. The constructor
    /// sets it once, and the class never reassigns it.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _db;

    public SYSAFEN_LegTools(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Checks the input in this order: execution type, option type, criterion name, then
    /// depend_leg_id for Leg-to-Leg criteria. It then re-signs the criterion values, inserts the
    /// leg and echoes the stored values back. Any failed check returns an error result before
    /// anything is written.
    /// </summary>
    [McpServerTool(Name = "create_leg")]
    [Description(@"Erstellt ein Leg (einzelne Options-Position) in einer LegGroup.

WICHTIGE KONZEPTE:
- execution_type: 'Sell' = Prämie kassieren (Short), 'Buy' = Prämie zahlen (Long)
- option_type: 'P' = Put, 'C' = Call

=== SELECTION CRITERIA (criterion_name) - WÄHLE DAS RICHTIGE! ===

1. 'Delta' - Auswahl nach Delta-Wert (0.01-0.50)
   → WANN: Wenn eine bestimmte Wahrscheinlichkeit/Delta gewünscht ist
   → Beispiel: 'Sell Put bei 10 Delta' → criterion_value1=0.10

2. 'Premium Range' - Auswahl nach Prämien-Bereich
   → WANN: Wenn eine bestimmte Prämie gewünscht ist (z.B. '$1-2 Premium')
   → criterion_value1=min, criterion_value2=max
   → Beispiel: 'Premium $1-2' → criterion_value1=1.0, criterion_value2=2.0

3. 'Strike Offset' - Absoluter Abstand vom UNDERLYING-PREIS (ATM)
   → WANN: Wenn Strike X Punkte vom aktuellen Kurs entfernt sein soll
   → Beispiel: 'Put 100 Punkte unter dem aktuellen SPX' → criterion_value1=100
   ⚠️ NICHT verwenden wenn Abstand zu einem anderen Leg gemeint ist!

4. 'Leg to Leg Strike Offset' - Abstand zu einem ANDEREN LEG ⭐
   → WANN: Bei Spreads, Iron Condors - wenn Strike relativ zu einem anderen Leg ist
   → BRAUCHT: depend_leg_id (ID des Referenz-Legs)
   → Beispiel: 'Buy Put 100 Punkte unter dem Short Put'
     → criterion_name='Leg to Leg Strike Offset', criterion_value1=100, depend_leg_id=<ID des Short Put>

5. 'Leg to Leg Strike Offset Closest' - Wie #4, aber nimmt nächsten verfügbaren Strike
   → WANN: Wenn exakter Offset nicht verfügbar, nächster Strike akzeptabel

6. 'Leg to Leg Strike MaxOffset maxPrice' - Max Offset mit Preis-Limit
   → WANN: 'Long Put max $0.15, mindestens 50 Punkte unter Short Put'
   → criterion_value1=Offset, criterion_value2=maxPrice, depend_leg_id erforderlich

=== IRON CONDOR / SPREAD BEISPIEL ===
Für 'Buy Put 100 Punkte unter dem Short Put':
1. ERST Short Put erstellen → merke dir die Leg-ID (z.B. ID 42)
2. DANN Long Put: criterion_name='Leg to Leg Strike Offset', criterion_value1=100, depend_leg_id=42

⚠️ HÄUFIGER FEHLER: 'Strike Offset' statt 'Leg to Leg Strike Offset' verwenden!
- '100 Punkte unter dem SHORT PUT' = Leg to Leg (relativ zum anderen Leg)
- '100 Punkte unter dem AKTUELLEN KURS' = Strike Offset (absolut)

AUTOMATISCHE VORZEICHEN-ANPASSUNG:
Bei Put werden Delta/Offset-Werte AUTOMATISCH negativ gemacht!
Du gibst immer den POSITIVEN Wert an (z.B. 100 für 100 Punkte).")]
    public async Task<string> CreateLeg(
        [Description("ID der LegGroup")] long group_id,
        [Description("'Sell' = Short (Prämie kassieren), 'Buy' = Long (Prämie zahlen)")] string execution_type,
        [Description("'P' = Put, 'C' = Call")] string option_type,
        [Description("Auswahlkriterium: 'Delta', 'Premium Range', 'Strike Offset', 'Leg to Leg Strike Offset'")] string criterion_name,
        [Description("Hauptwert des Kriteriums, z.B. 0.10 für 10 Delta")] decimal criterion_value1,
        [Description("Zweiter Wert (für Ranges), z.B. max Premium (optional)")] decimal criterion_value2 = 0,
        [Description("Bei Ranges: true = höchster Wert im Bereich, false = niedrigster (default: true)")] bool highest_in_range = true,
        [Description("ID eines anderen Legs für 'Leg to Leg' Kriterien (optional)")] long? depend_leg_id = null,
        [Description("StopLoss Faktor (Bruch) für dieses Leg (optional, überschreibt Group-Einstellung). Beispiele: 1.0=100%, 1.5=150%, 2.0=200%.")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch) für dieses Leg (optional, überschreibt Group-Einstellung). Beispiele: 0.5=50%, 1.0=100%.")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (OHLC). true = High statt MidPrice verwenden (optional)")] bool stop_loss_use_high = false,
        [Description("Slippage für dieses Leg (optional)")] decimal? slippage = null)
    {
        // Only leading and trailing whitespace is removed here; the case is kept. So " Sell "
        // passes, while "sell" or "SELL" is rejected.
        execution_type = execution_type.Trim();
        if (execution_type != "Sell" && execution_type != "Buy")
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "execution_type muss 'Sell' oder 'Buy' sein.",
                new
                {
                    got = execution_type
                });
        }

        // Upper-casing lets 'p' and 'c' pass. Every later comparison can then rely on exactly "P"
        // or "C".
        option_type = option_type.Trim().ToUpper();
        if (option_type != "P" && option_type != "C")
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "option_type muss 'P' (Put) oder 'C' (Call) sein.",
                new
                {
                    got = option_type
                });
        }

        // Validierung: Kriterium muss vorhanden sein
        var validCriteria = new[] {
            "Delta",
            "Percentage (OTM)",
            "Fixed Premium",
            "Premium Range",
            "Strike Offset",
            "Leg to Leg Strike Offset",
            "Leg to Leg Strike Offset Closest",
            "Leg to Leg Strike MaxOffset maxPrice"
        };
        // The match ignores case, but the caller's spelling is what gets stored and echoed back,
        // so "delta" is accepted and saved as "delta". The error data includes the whole allowed
        // list, so the caller can pick a valid name.
        if (!validCriteria.Any(c => c.Equals(criterion_name, StringComparison.OrdinalIgnoreCase)))
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                $"Ungültiges Kriterium '{criterion_name}'.",
                new
                {
                    got = criterion_name,
                    valid = validCriteria
                });
        }

        // Validierung: Leg-to-Leg Kriterien brauchen depend_leg_id
        if (criterion_name.StartsWith("Leg to Leg", StringComparison.OrdinalIgnoreCase) && !depend_leg_id.HasValue)
        {
            // The criterion is already known to be valid at this point, so only the three
            // Leg-to-Leg names can reach this check. Other criteria may still carry a
            // depend_leg_id, and it is stored unchanged.
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "'Leg to Leg' Kriterien benötigen eine depend_leg_id.",
                new
                {
                    criterion_name
                });
        }

        // Auto-Korrektur: Bei Put-Optionen müssen Delta- und Leg-to-Leg-Werte NEGATIV sein
        // LegToLeg-Werte richten sich nach der Delta-Vorgabe und müssen auch negativ sein
        decimal adjustedValue1 = criterion_value1;
        // Copies of the inputs are kept apart from the originals so that wasAdjusted can later
        // compare the two and report whether the sign was flipped.
        decimal adjustedValue2 = criterion_value2;

        // Only these four criteria are re-signed. Premium Range, Strike Offset, Percentage (OTM)
        // and Fixed Premium are stored exactly as given, whatever the option type.
        var needsSignAdjustment = new[] { "Delta", "Leg to Leg Strike Offset", "Leg to Leg Strike Offset Closest", "Leg to Leg Strike MaxOffset maxPrice" };
        bool shouldAdjustSign = needsSignAdjustment.Any(c => c.Equals(criterion_name, StringComparison.OrdinalIgnoreCase));

        // Example for a put with Delta 0.10: value1 becomes -0.10, and value2 stays 0 because zero
        // is not greater than zero. For a put with MaxOffset, value1 50 and value2 0.15, the
        // values become -50 and 0.15, so the price limit stays positive.
        if (shouldAdjustSign)
        {
            if (option_type == "P")
            {
                // Bei Put: Positive Werte zu negativen konvertieren
                if (adjustedValue1 > 0) adjustedValue1 = -adjustedValue1;
                // Bei MaxOffset maxPrice: nur criterion_value1 (Offset) negativ machen, nicht criterion_value2 (maxPrice)
                var isMaxOffset = criterion_name.Equals("Leg to Leg Strike MaxOffset maxPrice", StringComparison.OrdinalIgnoreCase);
                // A value that is already negative is left alone, so a put delta given as -0.10 is
                // stored as -0.10 without a second flip.
                if (!isMaxOffset && adjustedValue2 > 0) adjustedValue2 = -adjustedValue2;
            }
            else if (option_type == "C")
            {
                // Bei Call: Stelle sicher dass Delta/Offset positiv ist (sollte es schon sein, aber sicher ist sicher)
                if (adjustedValue1 < 0) adjustedValue1 = -adjustedValue1;
                // For a call the rule goes the other way: a value given as -0.10 is stored as
                // 0.10, and the maxPrice of a call MaxOffset leg is also forced positive.
                if (adjustedValue2 < 0) adjustedValue2 = -adjustedValue2;
            }
        }

        // The adjusted values are the ones stored, not the raw arguments. The returned id is used
        // both as the result's entity id and as leg_id in the data.
        var id = await _db.CreateLegAsync(
            group_id: group_id,
            executionType: execution_type,
            optionType: option_type,
            criterionName: criterion_name,
            criterionValue1: adjustedValue1,
            criterionValue2: adjustedValue2,
            highestInRange: highest_in_range,
            dependLegId: depend_leg_id,
            stopLossPct: stop_loss_pct,
            takeProfitPct: take_profit_pct,
            stopLossUseHigh: stop_loss_use_high,
            slippage: slippage);

        // option_type has already been normalized to "P" or "C", so this two-way choice covers
        // every case that gets past validation.
        var optionTypeLabel = option_type == "P" ? "Put" : "Call";
        // This is true only when a sign was actually flipped. For a put Delta given as -0.10 it
        // stays false, and for a put Premium Range it is always false because those criteria are
        // never re-signed.
        var wasAdjusted = shouldAdjustSign &&
            (adjustedValue1 != criterion_value1 || adjustedValue2 != criterion_value2);

        // A stored value2 of 0 is reported as null to mark it as unused, although the database row
        // still holds 0. The next_actions list suggests the tools a caller would usually run after
        // adding a leg.
        return SYSAFEN_ToolResult.Ok(
            entityType: "leg",
            id: id,
            name: $"{execution_type} {optionTypeLabel}",
            data: new
            {
                leg_id = id,
                group_id = group_id,
                execution_type = execution_type,
                option_type = option_type,
                criterion_name = criterion_name,
                criterion_value1 = adjustedValue1,
                criterion_value2 = adjustedValue2 == 0 ? (decimal?)null : adjustedValue2,
                highest_in_range = highest_in_range,
                depend_leg_id = depend_leg_id,
                stop_loss_pct = stop_loss_pct,
                take_profit_pct = take_profit_pct,
                stop_loss_use_high = stop_loss_use_high,
                slippage = slippage,
                value_adjusted = wasAdjusted
            },
            Array.Empty<string>(),
            next_actions: new[] {
                "create_leg (repeat for more legs)",
                "create_data_indicator and/or create_dsl_indicator",
                "create_weekday_trigger",
                "create_condition_trigger",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    /// <summary>
    /// Does a partial update. Null arguments are passed on as "leave unchanged", and each clear_*
    /// flag resets its own field. Values are validated and re-signed first, then one call to
    /// UpdateLegAsync writes them, and the change list is built from the final arguments.
    /// </summary>
    [McpServerTool(Name = "update_leg")]
    [Description(@"Aktualisiert ein Leg. Nur angegebene Felder werden geändert.

BEISPIEL: Delta ändern
→ update_leg(leg_id: 25, criterion_value1: 0.15)

BEISPIEL: StopLoss hinzufügen
→ update_leg(leg_id: 25, stop_loss_pct: 2.0)

BEISPIEL: Von Put auf Call ändern
→ update_leg(leg_id: 25, option_type: 'C')

BEISPIEL: StopLoss entfernen
→ update_leg(leg_id: 25, clear_stop_loss: true)")]
    public async Task<string> UpdateLeg(
        [Description("ID des Legs")] long leg_id,
        [Description("Neuer Execution Type: 'Sell' oder 'Buy' (optional)")] string? execution_type = null,
        [Description("Neuer Option Type: 'P' oder 'C' (optional)")] string? option_type = null,
        [Description("Neues Kriterium: 'Delta', 'Premium Range', etc. (optional)")] string? criterion_name = null,
        [Description("Neuer Hauptwert, z.B. 0.10 für Delta (optional)")] decimal? criterion_value1 = null,
        [Description("Neuer Zweitwert, z.B. für Ranges (optional)")] decimal? criterion_value2 = null,
        [Description("Highest in Range (optional)")] bool? highest_in_range = null,
        [Description("Neue depend_leg_id für Leg-to-Leg (optional)")] long? depend_leg_id = null,
        [Description("Neuer StopLoss als Dezimal (optional)")] decimal? stop_loss_pct = null,
        [Description("Neuer TakeProfit als Dezimal (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (optional)")] bool? stop_loss_use_high = null,
        [Description("Neue Slippage in USD (optional)")] decimal? slippage = null,
        [Description("DSL Exit Spec JSON (optional). Wird direkt in dsl_exit_json gespeichert.")] string? dsl_exit_json = null,
        [Description("depend_leg_id auf NULL setzen")] bool clear_depend_leg = false,
        [Description("StopLoss auf NULL setzen")] bool clear_stop_loss = false,
        [Description("TakeProfit auf NULL setzen")] bool clear_take_profit = false,
        [Description("Use High auf false setzen (reset)")] bool clear_stop_loss_use_high = false,
        [Description("Slippage auf NULL setzen")] bool clear_slippage = false,
        [Description("DSL Exit JSON auf NULL setzen")] bool clear_dsl_exit_json = false)
    {
        // Validierung am Input-Boundary: ungültiger Wert muss früh sichtbar werden.
        if (execution_type != null)
        {
            // This uses the same check as CreateLeg: whitespace is trimmed, but the case must
            // match exactly. The check runs only when a new value is supplied.
            execution_type = execution_type.Trim();
            if (execution_type != "Sell" && execution_type != "Buy")
                return SYSAFEN_ToolResult.Error(
                    "VALIDATION_ERROR",
                    "execution_type muss 'Sell' oder 'Buy' sein.",
                    new { got = execution_type });
        }

        if (option_type != null)
        {
            // This uses the same normalization as CreateLeg, so a later comparison with "P" can
            // rely on upper case.
            option_type = option_type.Trim().ToUpper();
            if (option_type != "P" && option_type != "C")
                return SYSAFEN_ToolResult.Error(
                    "VALIDATION_ERROR",
                    "option_type muss 'P' oder 'C' sein.",
                    new { got = option_type });
        }

        // Same sign rule as create_leg for Delta and Leg-to-Leg criteria: a put stores negative
        // values (MaxOffset keeps its maxPrice), a call positive ones, so a put delta updated to
        // 0.15 is stored as -0.15. A new option type or criterion re-signs the stored values.
        var current = criterion_value1.HasValue || criterion_value2.HasValue || option_type != null || criterion_name != null
            ? await _db.GetLegAsync(leg_id) : null;
        // The criterion in effect is the new name if one is given, and otherwise the stored name.
        // If the stored leg could not be read, it falls back to an empty string, which matches no
        // re-signed criterion, so the values pass through as given.
        var criterion = criterion_name ?? current?.CriterionName ?? "";
        // If the criterion in effect is not one of the four re-signed criteria, nothing here runs
        // and any values are written exactly as supplied. In that case stored values keep the sign
        // they already had.
        if (current != null && new[] { "Delta", "Leg to Leg Strike Offset", "Leg to Leg Strike Offset Closest", "Leg to Leg Strike MaxOffset maxPrice" }
                .Any(c => c.Equals(criterion, StringComparison.OrdinalIgnoreCase)))
        {
            // The option type in effect is the new one if given, and otherwise the stored one. So
            // changing only the delta of a stored put still produces a negative value.
            var isPut = (option_type ?? current.OptionType) == "P";
            // Changing the option type or the criterion re-signs the stored values even when no
            // new values are passed. Those values then become non-null arguments, so they are
            // written back and appear in the change list.
            var resign = option_type != null || criterion_name != null;
            // Example: a stored put Delta of -0.10 updated with option_type 'C' gives resign true,
            // isPut false, and value1 = 1 * |-0.10| = 0.10. A stored value2 of 0 is written back
            // as 0.
            if (criterion_value1.HasValue || resign)
                criterion_value1 = (isPut ? -1 : 1) * Math.Abs(criterion_value1 ?? current.CriterionValue1);
            // Math.Abs followed by the sign factor ignores whatever sign the caller used, so both
            // 0.15 and -0.15 become -0.15 for a put. A put MaxOffset leg keeps its maxPrice, and
            // if no value2 was given it stays null and is not changed.
            if ((criterion_value2.HasValue || resign) && !(isPut && criterion.Equals("Leg to Leg Strike MaxOffset maxPrice", StringComparison.OrdinalIgnoreCase)))
                criterion_value2 = (isPut ? -1 : 1) * Math.Abs(criterion_value2 ?? current.CriterionValue2);
        }

        // Null arguments mean "leave unchanged". The clear_* flags set fields to NULL or false.
        // There is no criterion-name check.
        var updated = await _db.UpdateLegAsync(
            leg_id, execution_type, option_type, criterion_name,
            criterion_value1, criterion_value2, highest_in_range,
            depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage, dsl_exit_json,
            clear_depend_leg, clear_stop_loss, clear_take_profit, clear_stop_loss_use_high, clear_slippage, clear_dsl_exit_json);

        // A false result from the service is reported as NO_CHANGES. That covers both a leg id
        // that was not found and a call with nothing to change.
        if (!updated)
        {
            return SYSAFEN_ToolResult.Error(
                "NO_CHANGES",
                "Keine Änderungen vorgenommen (Leg nicht gefunden oder keine Werte angegeben).",
                new { leg_id });
        }

        // Liste der geänderten Felder
        var changes = new List<string>();
        // The change list is built from the arguments (values with the sign they are stored with),
        // not read back after the update. A value and its clear flag can both appear.
        if (execution_type != null) changes.Add($"Execution: {execution_type}");
        // option_type holds only "P" or "C" here, so the label is either Put or Call.
        if (option_type != null) changes.Add($"Option: {(option_type == "P" ? "Put" : "Call")}");
        if (criterion_name != null) changes.Add($"Kriterium: {criterion_name}");
        // The change list shows the values after re-signing, so a put delta entered as 0.15 is
        // listed as -0.15.
        if (criterion_value1.HasValue) changes.Add($"Value1: {criterion_value1}");
        if (criterion_value2.HasValue) changes.Add($"Value2: {criterion_value2}");
        if (highest_in_range.HasValue) changes.Add($"Highest: {highest_in_range}");
        if (depend_leg_id.HasValue) changes.Add($"DependLeg: {depend_leg_id}");
        // The P0 format multiplies by 100 and rounds to a whole number, so a factor of 1.5 is
        // shown as 150 percent. The spacing around the percent sign follows the current culture.
        if (stop_loss_pct.HasValue) changes.Add($"StopLoss: {stop_loss_pct:P0}");
        if (take_profit_pct.HasValue) changes.Add($"TakeProfit: {take_profit_pct:P0}");
        if (stop_loss_use_high.HasValue) changes.Add($"StopLossUseHigh: {stop_loss_use_high}");
        // Slippage is shown with a dollar sign in front, matching the USD wording of the
        // parameter.
        if (slippage.HasValue) changes.Add($"Slippage: ${slippage}");
        if (dsl_exit_json != null) changes.Add("DSL Exit: gesetzt");
        if (clear_depend_leg) changes.Add("DependLeg: entfernt");
        if (clear_stop_loss) changes.Add("StopLoss: entfernt");
        if (clear_take_profit) changes.Add("TakeProfit: entfernt");
        if (clear_stop_loss_use_high) changes.Add("StopLossUseHigh: reset false");
        if (clear_slippage) changes.Add("Slippage: entfernt");
        if (clear_dsl_exit_json) changes.Add("DSL Exit: entfernt");

        // The result reports only the leg id and the list of changes. It does not read the stored
        // leg back after the update.
        return SYSAFEN_ToolResult.Ok(
            entityType: "leg",
            id: leg_id,
            data: new
            {
                leg_id = leg_id,
                updated = changes.ToArray()
            });
    }

    /// <summary>
    /// Deletes a single leg by its id. The outcome depends only on the boolean the service returns.
    /// </summary>
    [McpServerTool(Name = "delete_leg")]
    [Description(@"Löscht ein einzelnes Leg aus einer LegGroup.

BEISPIEL: Leg entfernen
→ delete_leg(leg_id: 25)

HINWEIS: Wenn andere Legs von diesem Leg abhängen (depend_leg_id), 
solltest du diese zuerst aktualisieren oder löschen!")]
    public async Task<string> DeleteLeg(
        [Description("ID des zu löschenden Legs")] long leg_id)
    {
        // This method does not read or change other legs, so the description warns callers to deal
        // with any legs that depend on this one before deleting it.
        var deleted = await _db.DeleteLegAsync(leg_id);

        if (deleted)
        {
            return SYSAFEN_ToolResult.Ok(
                entityType: "leg",
                id: leg_id,
                data: new { deleted = true, leg_id = leg_id });
        }
        else
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Leg mit ID {leg_id} wurde nicht gefunden.",
                new { leg_id });
        }
    }

    /// <summary>
    /// Returns a trimmed view of each leg in the group. Highest-in-range, slippage,
    /// stop-loss-use-high and the DSL exit spec are not part of the output.
    /// </summary>
    [McpServerTool(Name = "list_legs")]
    [Description("Zeigt alle Legs einer LegGroup mit ihren Auswahlkriterien.")]
    public async Task<string> ListLegs(
        [Description("ID der LegGroup")] long group_id)
    {
        // An unknown group id and a group that has no legs both produce an empty list here, and
        // neither case is reported as an error.
        var legs = await _db.ListLegsAsync(group_id);

        // An empty list returns an Ok result with an empty legs array. Callers can then treat "no
        // legs yet" as a normal state and not as a failure.
        if (legs.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok(
                entityType: "leg_list",
                data: new { group_id = group_id, legs = Array.Empty<object>() });
        }

        // A stored value2 of 0 is shown as null, the same way CreateLeg reports it. group_id comes
        // from the argument and not from the leg row.
        var result = legs.Select(leg => new
        {
            leg_id = leg.Id,
            group_id = group_id,
            execution_type = leg.ExecutionType,
            option_type = leg.OptionType,
            criterion_name = leg.CriterionName,
            criterion_value1 = leg.CriterionValue1,
            criterion_value2 = leg.CriterionValue2 == 0 ? (decimal?)null : leg.CriterionValue2,
            depend_leg_id = leg.DependLegId,
            stop_loss_pct = leg.StopLossPct,
            take_profit_pct = leg.TakeProfitPct
        }).ToArray();

        // The array keeps the order in which the service returned the legs; this method does no
        // sorting of its own.
        return SYSAFEN_ToolResult.Ok(
            entityType: "leg_list",
            data: new { group_id = group_id, legs = result });
    }

    // ========== Convenience Methods ==========

    [McpServerTool(Name = "quick_sell_put")]
    [Description("Schnell-Tool: Erstellt einen Sell Put mit Delta-Auswahl. Für einfache Strategien ohne komplexe Konfiguration.")]
    public async Task<string> QuickSellPut(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.10 für 10 Delta, 0.16 für 16 Delta")] decimal delta,
        [Description("StopLoss Faktor (Bruch), z.B. 1.5 für 150% (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch), z.B. 0.5 für 50% (optional)")] decimal? take_profit_pct = null)
    {
        // The bounds are inclusive, so 0.01 and 0.50 pass while 0.005 and 0.51 are rejected. This
        // range check exists only in the quick tools; CreateLeg does not limit the delta range.
        if (delta < 0.01m || delta > 0.50m)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "Delta sollte zwischen 0.01 und 0.50 liegen (1-50 Delta).",
                new { got = delta });
        }

        // Passes a positive delta; CreateLeg turns it into a negative put delta, so 0.10 is stored
        // as -0.10. Slippage and stop-loss-use-high keep their defaults.
        return await CreateLeg(group_id, "Sell", "P", "Delta", delta, 0, true, null, stop_loss_pct, take_profit_pct);
    }

    [McpServerTool(Name = "quick_sell_call")]
    [Description("Schnell-Tool: Erstellt einen Sell Call mit Delta-Auswahl. Für einfache Strategien ohne komplexe Konfiguration.")]
    public async Task<string> QuickSellCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.10 für 10 Delta")] decimal delta,
        [Description("StopLoss Faktor (Bruch) (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch) (optional)")] decimal? take_profit_pct = null)
    {
        // This is the same inclusive 0.01 to 0.50 range check as quick_sell_put.
        if (delta < 0.01m || delta > 0.50m)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "Delta sollte zwischen 0.01 und 0.50 liegen.",
                new { got = delta });
        }

        // A call delta is stored positive, so 0.16 is saved as 0.16 and value_adjusted comes back
        // false.
        return await CreateLeg(group_id, "Sell", "C", "Delta", delta, 0, true, null, stop_loss_pct, take_profit_pct);
    }

    [McpServerTool(Name = "quick_buy_put")]
    [Description("Schnell-Tool: Erstellt einen Buy Put (Long Put) mit Delta-Auswahl. Häufig als Absicherung in Credit Spreads verwendet.")]
    public async Task<string> QuickBuyPut(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.05 für 5 Delta (typisch für Absicherung)")] decimal delta)
    {
        // This is the same inclusive delta range check as the other quick delta tools.
        if (delta < 0.01m || delta > 0.50m)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "Delta sollte zwischen 0.01 und 0.50 liegen.",
                new { got = delta });
        }

        // This call passes no stop loss or take profit, so both are stored as null for this leg.
        // Value2 defaults to 0 and highest_in_range to true.
        return await CreateLeg(group_id, "Buy", "P", "Delta", delta);
    }

    [McpServerTool(Name = "quick_buy_call")]
    [Description("Schnell-Tool: Erstellt einen Buy Call (Long Call) mit Delta-Auswahl. Häufig als Absicherung in Call Credit Spreads verwendet.")]
    public async Task<string> QuickBuyCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.05 für 5 Delta (typisch für Absicherung)")] decimal delta)
    {
        // This uses the same inclusive 0.01 to 0.50 check, and it runs before any database access.
        if (delta < 0.01m || delta > 0.50m)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "Delta sollte zwischen 0.01 und 0.50 liegen.",
                new { got = delta });
        }

        // This is the long call counterpart of quick_buy_put: no exit settings are passed, and the
        // positive delta is stored unchanged.
        return await CreateLeg(group_id, "Buy", "C", "Delta", delta);
    }

    // ========== Leg-to-Leg Convenience Methods ⭐ ==========

    [McpServerTool(Name = "quick_protective_put")]
    [Description(@"Erstellt einen Long Put mit Strike-Abstand zu einem anderen Leg (Absicherung).

VERWENDEN FÜR:
- Iron Condor: 'Buy Put 100 Punkte unter dem Short Put'
- Put Credit Spread: 'Long Put als Absicherung'

WICHTIG: Der Short Put muss ZUERST erstellt werden, dann diese Funktion mit dessen ID aufrufen!")]
    public async Task<string> QuickProtectivePut(
        [Description("ID der LegGroup")] long group_id,
        [Description("ID des Short Put Legs (muss vorher erstellt worden sein)")] long short_put_leg_id,
        [Description("Abstand in Punkten zum Short Put Strike (z.B. 100 für '100 Punkte unter dem Short Put')")] decimal offset_points)
    {
        // Zero is rejected as well as negative values. That keeps the sign rule in CreateLeg well
        // defined, because only a strictly positive offset is turned negative for a put.
        if (offset_points <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "offset_points muss positiv sein (z.B. 100 für 100 Punkte Abstand).",
                new { got = offset_points });
        }

        // Example: offset 100 with short put leg 42 is stored as Leg to Leg Strike Offset -100,
        // with depend_leg_id 42. This method passes the referenced id through unchanged and does
        // not read that leg.
        return await CreateLeg(
            group_id,
            "Buy",
            "P",
            "Leg to Leg Strike Offset",
            offset_points, // Wird automatisch negativ gemacht
            0,
            true,
            short_put_leg_id);
    }

    [McpServerTool(Name = "quick_protective_call")]
    [Description(@"Erstellt einen Long Call mit Strike-Abstand zu einem anderen Leg (Absicherung).

VERWENDEN FÜR:
- Iron Condor: 'Buy Call 100 Punkte über dem Short Call'
- Call Credit Spread: 'Long Call als Absicherung'

WICHTIG: Der Short Call muss ZUERST erstellt werden, dann diese Funktion mit dessen ID aufrufen!")]
    public async Task<string> QuickProtectiveCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("ID des Short Call Legs (muss vorher erstellt worden sein)")] long short_call_leg_id,
        [Description("Abstand in Punkten zum Short Call Strike (z.B. 100 für '100 Punkte über dem Short Call')")] decimal offset_points)
    {
        // This is the same strictly-positive check as quick_protective_put, so the stored call
        // offset is always greater than zero.
        if (offset_points <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "offset_points muss positiv sein (z.B. 100 für 100 Punkte Abstand).",
                new { got = offset_points });
        }

        // Example: offset 100 with short call leg 17 is stored as +100 with depend_leg_id 17.
        // CreateLeg leaves a positive call offset unchanged.
        return await CreateLeg(
            group_id,
            "Buy",
            "C",
            "Leg to Leg Strike Offset",
            offset_points, // Wird für Call automatisch positiv behalten
            0,
            true,
            short_call_leg_id);
    }
}
