/*
 * Exposes MCP server tools that build and inspect the indicator-and-trigger setup of a backtest
 * strategy. The tools create data and DSL indicators; create schedule, interval and condition
 * triggers; edit and delete both; and check whether a strategy can run and is consistent. Each
 * create tool validates its arguments, builds a nested configuration, stores it through the
 * injected database service and returns the new id with warnings and suggested next tools. In that
 * configuration, inner trigger JSON is serialized to a string and embedded in the outer
 * UniversalTrigger JSON. The DSL tools share JSON pre-checks, the SYSAFEN_DslSpec parser, a hard
 * validator for data sources and fields, and a heuristic warning walker. The two validators read
 * triggers back and classify them by the mainTriggerType inside their JSON, so the shapes written
 * by the create tools are the shapes the validators expect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ModelContextProtocol.Server;
using DalvaRia.Services;
using BestBackTester;

namespace DalvaRia.Tools;

/// <summary>
/// Tool class found by the MCP server through McpServerToolType; each public method marked
/// McpServerTool becomes a callable tool whose Description text is sent to clients. The class holds
/// no state besides the database service, and the private static helpers work only on the JSON text
/// or parsed expression passed to them.
/// </summary>
[McpServerToolType]
public class SYSAFEN_TriggerTools
{
    /// <summary>
    /// Database gateway for indicators, triggers, strategies, leg groups and legs. Every tool that
    /// creates, changes or validates stored objects goes through it, while lint_dsl_json,
    /// get_dsl_schema and explain_dsl_json never use it.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _db;

    /// <summary>
    /// Keeps the database service handed in by whoever constructs the tool class, for use by all
    /// later tool calls.
    /// </summary>
    public SYSAFEN_TriggerTools(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Validates the name and data source, then builds a small config dictionary whose extra keys
    /// depend on the source. It stores the indicator as type SYSAFEN_DataIndicator / DataIndicator
    /// and returns the new id. The source is compared by upper-casing it, so 'spx_ema' is accepted
    /// and stored as 'SPX_EMA'. No trigger is created here. The returned warning and next_actions
    /// send the caller to a trigger tool, because, as the tool description states, an indicator
    /// without triggers produces no timestamps.
    /// </summary>
    [McpServerTool(Name = "create_data_indicator")]
    [Description(@"Erstellt einen Data-Indikator für bedingte Strategien.

⚠️ KERNREGEL: JEDER Indikator MUSS mindestens einen Trigger haben!
Ein Indikator ohne Trigger generiert keine Timestamps und funktioniert nicht.

WICHTIG (ENTERPRISE-REGEL):
- create_data_indicator ist eine WERTQUELLE (Marktdaten). Verwende es NICHT nur, um einen Zeittrigger zu haben.
- Wenn du nur tägliche Uhrzeiten brauchst (z.B. täglich 13:28): setze create_weekday_trigger DIREKT auf einen existierenden Indikator (DSL/Data).
- Wenn wirklich kein Indikator existiert/gewünscht ist: erstelle einen Indikator als Schedule-Host und setze den Zeit-Trigger darauf.
- Bedingungen gehören DIREKT auf den Indikator, der die Bedingung repräsentiert (z.B. DSL-Indikator für OvernightGap>20).

WORKFLOW für 'Entry nur wenn SPX > EMA20':
1. create_data_indicator(strategy_id, 'SPX Price', 'SPX_MINUTE') → Haupt-Indikator (ID z.B. 10)
2. create_data_indicator(strategy_id, 'EMA20', 'SPX_EMA', ema_field='ema_20') → Vergleichs-Indikator (ID z.B. 11)
3. create_condition_trigger(indicator_id: 11, dependent_indicator_id: 10, condition: 'LessThan')
   → Trigger auf EMA (11), vergleicht mit SPX (10). 'EMA < SPX' = 'SPX > EMA'!
4. create_weekday_trigger(indicator_id: 10, fire_type: 3) → Zeit-Trigger auf SPX

DATENQUELLEN:
- 'SPX_MINUTE': Wertquelle (nur wenn SPX-Werte wirklich gebraucht werden)
- 'SPX_EMA' + ema_field: Wertquelle (ema_5, ema_20, ema_40)
- 'SPX_SMA' + sma_field: Wertquelle (sma_5, sma_20, sma_40)

ENTERPRISE: Zeittrigger niemals auf einen extra Indikator nur als Zeitträger setzen, wenn bereits ein DSL/Data Indikator existiert.
Setze den Weekday-Trigger dann DIREKT auf den existierenden Indikator.")]
    public async Task<string> CreateDataIndicator(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name des Indikators, z.B. 'SPX Price' oder 'EMA20'")] string name,
        [Description("Datenquelle: 'SPX_MINUTE', 'SPX_SECOND', 'SPX_EMA', 'SPX_SMA', 'SPX_FLUCTUATION', 'SYSAFEN_EVENT'")] string data_source,
        [Description("EMA-Feld bei SPX_EMA: 'ema_5', 'ema_20', 'ema_40' (optional)")] string? ema_field = null,
        [Description("SMA-Feld bei SPX_SMA: 'sma_5', 'sma_20', 'sma_40' (optional)")] string? sma_field = null,
        [Description("Event-Typ-ID bei SYSAFEN_EVENT (z.B. 4=FED).")] int? event_typ_id = null,
        [Description("Genauigkeit in Millisekunden (default: 60000 = 1 Minute)")] int accuracy_ms = 60000)
    {
        // A null, empty or whitespace-only name is rejected before any other check, so nothing is
        // written to the database for it.
        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }

        // This list is narrower than allowedSources in CollectDslHardValidation: SPX_EOD is
        // accepted inside DSL expressions but not as the source of a data indicator.
        var validSources = new[] { "SPX_MINUTE", "SPX_SECOND", "SPX_EMA", "SPX_SMA", "SPX_FLUCTUATION", "SYSAFEN_EVENT" };
        if (!validSources.Contains(data_source.ToUpper()))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültige Datenquelle '{data_source}'.", new { provided = data_source, valid = validSources });
        }

        // The stored config always carries the upper-cased data_source, and only the keys required
        // by that source are added below. For example, an ema_field passed together with SPX_SMA
        // is echoed in the response but never written to the config.
        var config = new Dictionary<string, object> { ["data_source"] = data_source.ToUpper() };
        if (data_source.ToUpper() == "SPX_EMA")
        {
            // For SPX_EMA the field is only checked for blankness; the value is stored exactly as
            // given, without comparing it to the ema_5, ema_20 and ema_40 names in the parameter
            // description.
            if (string.IsNullOrWhiteSpace(ema_field))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Bei SPX_EMA muss ema_field angegeben werden ('ema_5', 'ema_20', 'ema_40').", new { data_source, ema_field });
            }
            config["ema_field"] = ema_field;
        }

        // Same rule for SPX_SMA: a non-blank sma_field is required and stored as given.
        if (data_source.ToUpper() == "SPX_SMA")
        {
            if (string.IsNullOrWhiteSpace(sma_field))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Bei SPX_SMA muss sma_field angegeben werden ('sma_5', 'sma_20', 'sma_40').", new { data_source, sma_field });
            }
            config["sma_field"] = sma_field;
        }

        if (data_source.ToUpper() == "SYSAFEN_EVENT")
        {
            // The event id must be present and non-negative, so 0 is accepted. The config holds it
            // as a JSON number, whereas a DSL source over SYSAFEN_EVENT carries the same id as a
            // numeric string in its field, as CollectDslHardValidation checks.
            if (event_typ_id == null || event_typ_id.Value < 0)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Bei SYSAFEN_EVENT muss event_typ_id angegeben werden (z.B. 4=FED).", new { data_source, event_typ_id });
            }
            config["event_typ_id"] = event_typ_id.Value;
        }

        // The dictionary is serialized to a JSON object such as
        // {"data_source":"SPX_EMA","ema_field":"ema_20"} and passed to the database as the
        // indicator's config text.
        var configJson = JsonSerializer.Serialize(config);
        // accuracy_ms is passed on as given; the default of 60000 stands for one minute, per the
        // parameter description.
        var createdId = await _db.CreateIndicatorAsync(
            strategy_id,
            name,
            "SYSAFEN_DataIndicator",
            "DataIndicator",
            accuracy_ms,
            configJson);

        // Only SPX_MINUTE is flagged as a value source. That flag also widens next_actions to
        // include create_weekday_trigger and another create_data_indicator, while every other
        // source is steered towards condition triggers and the validators.
        var isMinuteValueSource = string.Equals(data_source, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase);
        return SYSAFEN_ToolResult.Ok(
            "indicator",
            id: createdId,
            name: name,
            data: new
            {
                id = createdId,
                strategy_id,
                name,
                type = "SYSAFEN_DataIndicator",
                indicator_type = "DataIndicator",
                data_source = data_source.ToUpperInvariant(),
                ema_field,
                sma_field,
                event_typ_id,
                accuracy_ms,
                is_value_source = isMinuteValueSource
            },
            warnings: new[]
            {
                "Indicator is created but has no triggers until you add schedule/condition triggers."
            },
            next_actions: isMinuteValueSource
                ? new[] { "create_weekday_trigger", "create_condition_trigger", "create_data_indicator", "validate_strategy_readiness", "validate_strategy_semantics" }
                : new[] { "create_condition_trigger", "validate_strategy_readiness", "validate_strategy_semantics" }
        );
    }

    /// <summary>
    /// Runs the DSL pipeline in a fixed order: parse the text as JSON, normalize it into the
    /// {dslSpec:{...}} wrapper, parse that with SYSAFEN_DslSpec, reject unknown sources or fields,
    /// store the normalized config, then collect advisory warnings. Each failing stage returns its
    /// own error code (JSON_PARSE_ERROR, DSL_SCHEMA_ERROR, DSL_UNKNOWN_SOURCE_OR_FIELD) before
    /// anything is written. Warnings never block creation, because they are collected only after
    /// the row exists.
    /// </summary>
    [McpServerTool(Name = "create_dsl_indicator")]
    [Description(@"Erstellt einen DSL-Indikator (frei definierbar über JSON-DSL).

⚠️ KERNREGEL: JEDER Indikator MUSS mindestens einen Trigger haben!
Ein Indikator ohne Trigger generiert keine Timestamps und funktioniert nicht.

WICHTIG:
- Dieses Tool speichert nur die DSL-Spezifikation.
- Die Berechnung der Werte erfolgt deterministisch im BestBackTester beim Laden/Run.

PARAMETER:
- dsl_json: JSON Objekt der DSL Spec oder Wrapper { ""dslSpec"": { ... } }.
  Minimum: { ""engineVersion"": ""1"", ""outputType"": ""Bool|Decimal|Int"", ""expression"": { ... } }")]
    public async Task<string> CreateDslIndicator(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name des Indikators")] string name,
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json,
        [Description("Genauigkeit in Millisekunden (default: 60000 = 1 Minute)")] int accuracy_ms = 60000)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }

        // dsl_json is checked for blankness before parsing, so an empty argument gets a plain
        // validation error rather than a JSON parse error.
        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "dsl_json darf nicht leer sein.");
        }

        JsonElement inputRoot;
        try
        {
            // The document is disposed when this block ends, so the root element is cloned to keep
            // a usable JsonElement for NormalizeDslConfigJson afterwards; without Clone, later
            // reads would touch a disposed document.
            using var doc = JsonDocument.Parse(dsl_json);
            inputRoot = doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            return SYSAFEN_ToolResult.Error(
                "JSON_PARSE_ERROR",
                "dsl_json ist kein gültiges JSON.",
                new { error = ex.Message }
            );
        }

        string configJson;
        SYSAFEN_DslSpec parsedSpec;
        try
        {
            // Accept either {engineVersion,outputType,expression} or {dslSpec:{...}}
            configJson = NormalizeDslConfigJson(inputRoot);
            // The normalized text, not the caller's text, is parsed here and later stored.
            // Defaults such as outputType Decimal and persistValuesToDatabase true are therefore
            // already in place at parse time and visible in the saved config.
            parsedSpec = SYSAFEN_DslSpec.ParseFromConfigJson(configJson);
        }
        catch (Exception ex)
        {
            return SYSAFEN_ToolResult.Error(
                "DSL_SCHEMA_ERROR",
                "DSL Spec ist syntaktisch gültiges JSON, aber nicht kompatibel mit dem SYSAFEN DSL Schema.",
                new { error = ex.Message }
            );
        }

        // Hard validation runs on the parsed tree, and both lists must be empty to continue. A
        // single unknown source such as 'SPX_DAILY', or a field such as 'ema_10' on SPX_EMA
        // (reported as 'SPX_EMA.ema_10'), blocks creation and lists every offender at once.
        var hardValidation = CollectDslHardValidation(parsedSpec.Expression);
        if (hardValidation.unknownSources.Count > 0 || hardValidation.unknownFields.Count > 0)
        {
            return SYSAFEN_ToolResult.Error(
                "DSL_UNKNOWN_SOURCE_OR_FIELD",
                "DSL enthält unbekannte data_source oder field. Bitte nutze nur erlaubte Werte aus get_dsl_schema.",
                new
                {
                    unknown_sources = hardValidation.unknownSources,
                    unknown_fields = hardValidation.unknownFields
                }
            );
        }

        // The canonical wrapper JSON produced by NormalizeDslConfigJson becomes the indicator's
        // config; per the tool description, values are computed from it later when the backtester
        // loads or runs the strategy.
        var createdId = await _db.CreateIndicatorAsync(
            strategy_id,
            name,
            "SYSAFEN_DslIndicator",
            "DslIndicator",
            accuracy_ms,
            configJson);

        // The warnings come from the Walk heuristics and do not change the success of the result;
        // they travel back in the warnings field next to the created indicator.
        var warnings = CollectDslWarnings(parsedSpec.Expression);

        return SYSAFEN_ToolResult.Ok(
            "indicator",
            id: createdId,
            name: name,
            data: new
            {
                id = createdId,
                strategy_id,
                name,
                type = "SYSAFEN_DslIndicator",
                indicator_type = "DslIndicator",
                accuracy_ms,
                config_json = configJson
            },
            warnings: warnings,
            next_actions: new[]
            {
                "create_weekday_trigger (schedule, fire_type=3 / CAN)",
                "create_condition_trigger (condition, fire_type=1 / MUST)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Checks a DSL spec without storing anything. Cheap detectors on the raw text run first:
    /// schema payload, invalid outputType, debugValueSeries, then non-positive offsets. Each
    /// detector re-parses the input and returns false on malformed JSON. Only if none fires is the
    /// spec parsed, walked for warnings and hard-validated. ok is true exactly when no unknown
    /// source or field was found, whatever the warnings say.
    /// </summary>
    [McpServerTool(Name = "lint_dsl_json")]
    [Description(@"Prüft DSL JSON und gibt Warnungen/Empfehlungen zurück.
WICHTIG: Übergib HIER eine DSL-SPEC (oder Wrapper mit dslSpec), NICHT den Output von get_dsl_schema/help_dsl.

Gültige Formen:
- { ""dslSpec"": { ""engineVersion"": ""1"", ""outputType"": ""Bool|Decimal|Int"", ""expression"": { ""kind"": ""..."", ... } } }
- { ""engineVersion"": ""1"", ""outputType"": ""Decimal"", ""expression"": { ""kind"": ""..."", ... } }

Beispiele für Warnungen:
- Overnight Gap wird aus Minutenwerten abgeleitet -> Empfehlung SPX_EOD open/close zu nutzen
- unnötiges if(true/false)
- Vergleich Open > PrevClose ohne Schwellwert/Gap-Berechnung")]
    public async Task<string> LintDslJson(
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json)
    {
        // Yield hands control back to the caller once, since nothing else in this method awaits;
        // the rest of the body runs as a continuation.
        await Task.Yield();

        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            // The DSL helpers and the validators serialize their own indented JSON with an ok flag
            // instead of going through SYSAFEN_ToolResult, so their error shape differs from that
            // of the create tools.
            return JsonSerializer.Serialize(new { ok = false, error = "dsl_json darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        try
        {
            // Schema detection runs first, so output of get_dsl_schema passed in by mistake gets a
            // dedicated error code; the detected shape and the root's top-level keys are returned
            // as details.
            if (TryDetectDslSchemaPayload(dsl_json, out var schemaDetails))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error_code = "DSL_LINT_EXPECTS_SPEC_NOT_SCHEMA",
                    error = "lint_dsl_json erwartet eine DSL-SPEC (mit property 'expression'), aber du hast offenbar das DSL-Schema (get_dsl_schema Output) übergeben.",
                    details = schemaDetails,
                    hint = "Baue eine DSL Spec wie { dslSpec: { engineVersion:'1', outputType:'Decimal', expression:{ kind:'...', ... } } } und übergib DIESE an lint_dsl_json."
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // Checked before full parsing, so an outputType such as 'Float' gets its own code with
            // the allowed values. Casing is ignored, so 'decimal' passes.
            if (TryDetectInvalidOutputTypeJson(dsl_json, out var invalidOutputType))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error_code = "DSL_OUTPUTTYPE_INVALID",
                    error = "DSL Spec: outputType ist ungültig. Erlaubt: Decimal, Bool, Int.",
                    details = new
                    {
                        provided = invalidOutputType,
                        allowed = new[] { "Decimal", "Bool", "Int" }
                    },
                    hint = "Beispiel: outputType='Decimal' für numerische Serien."
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // A spec carrying debugValueSeries or debug_value_series is refused with the shared
            // message; the hint points to debugOutputs, which is the debug form
            // NormalizeDslConfigJson carries over.
            if (TryDetectUnsupportedDebugValueSeriesJson(dsl_json))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error_code = "DSL_DEBUGVALUESERIES_NOT_SUPPORTED",
                    error = DebugValueSeriesNotSupported,
                    hint = "Beispiel: { dslSpec:{ outputType:'Decimal', expression:{kind:'intraday_bucket_stat',...}, debugOutputs:[{name:'dbg_mo', outputType:'Decimal', expression:{kind:'intraday_bucket_stat',..., weekday_bitmask:2}}, ...] } }"
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // Offsets are checked on the raw JSON. Each bad one is reported by its path, e.g.
            // 'expression.left.offset.minutes=0 ist ungültig. Erwartet: int>0.', with a fix hint
            // in details.
            if (TryDetectInvalidOffsetJson(dsl_json, out var invalidOffsets))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = "Ungültiger offset in DSL (shift/pct_change). Offsets müssen > 0 sein.",
                    details = new { problems = invalidOffsets, fix = "Nutze offset.minutes > 0 oder offset.sessions > 0 (keine negativen/0-Offsets). Für 'vorherige Minute' nimm offset.minutes=1." }
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // Here the raw input goes straight to the parser without NormalizeDslConfigJson, so
            // lint parses the caller's text as written. Any parser exception lands in the catch
            // below and is reported as ok=false with its message.
            var dsl = SYSAFEN_DslSpec.ParseFromConfigJson(dsl_json);
            var warnings = CollectDslWarnings(dsl.Expression);

            // The persistence warning is checked only for an intraday_bucket_stat at the root of
            // the expression; a bucket stat nested deeper does not produce it.
            if (dsl.Expression is SYSAFEN_DslIntradayBucketStatExpression && !dsl.PersistValuesToDatabase)
            {
                warnings.Add("intraday_bucket_stat: persistValuesToDatabase=false ist meistens ungewollt. Empfehlung: persistValuesToDatabase=true, außer der User verlangt explizit 'nicht speichern' (runtime-only).");
            }

            // Unknown sources or fields do not become an error code here, as they do in
            // create_dsl_indicator; they turn ok to false and are listed next to the warnings.
            var hardValidation = CollectDslHardValidation(dsl.Expression);
            var ok = hardValidation.unknownSources.Count == 0 && hardValidation.unknownFields.Count == 0;

            return JsonSerializer.Serialize(new
            {
                ok,
                warnings,
                unknown_sources = hardValidation.unknownSources,
                unknown_fields = hardValidation.unknownFields
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // Any exception from parsing or the walkers becomes ok=false with the exception
            // message, so the tool always returns a JSON text.
            return JsonSerializer.Serialize(new
            {
                ok = false,
                error = ex.Message
            }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    /// <summary>
    /// Reports true only when an outputType string is present, non-blank after trimming, and not
    /// Decimal, Bool or Int in any casing. A missing, non-string or blank outputType, a non-object
    /// spec and malformed JSON all return false and are left for the parser to judge. The spec is
    /// taken from dslSpec, else dsl_spec, else the root itself, the same unwrapping the other
    /// detectors use.
    /// </summary>
    private static bool TryDetectInvalidOutputTypeJson(string dslJson, out string? invalidOutputType)
    {
        invalidOutputType = null;

        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var root = doc.RootElement;

            JsonElement spec = root;
            // dslSpec wins when both wrappers are present, because the dsl_spec branch is reached
            // only when dslSpec is absent.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var dslSpec))
            {
                spec = dslSpec;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var dslSpec2))
            {
                spec = dslSpec2;
            }

            if (spec.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!spec.TryGetProperty("outputType", out var outputTypeElement) || outputTypeElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var outputType = (outputTypeElement.GetString() ?? "").Trim();
            if (outputType.Length == 0)
            {
                return false;
            }

            if (!string.Equals(outputType, "Decimal", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(outputType, "Bool", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(outputType, "Int", StringComparison.OrdinalIgnoreCase))
            {
                // The trimmed value is the one reported, so ' Float ' comes back as 'Float'.
                invalidOutputType = outputType;
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recognizes three shapes that are not DSL specs. Case A is the get_dsl_schema response {ok,
    /// schema:{...}}, which matches what GetDslSchema serializes, since its schema holds
    /// engineVersion, nodes and data_sources. Case B is a bare schema object with nodes and
    /// data_sources, and case C is a graph payload. The details name the detected shape and list
    /// the root's property names. A non-object root or unparsable text returns false.
    /// </summary>
    private static bool TryDetectDslSchemaPayload(string json, out object? details)
    {
        details = null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Case A: { ok/schema }
            if (root.TryGetProperty("ok", out _) && root.TryGetProperty("schema", out var schemaElement) && schemaElement.ValueKind == JsonValueKind.Object)
            {
                // Inside schema any one of the three marker keys is enough, while the bare form
                // below needs both nodes and data_sources.
                if (schemaElement.TryGetProperty("nodes", out _) || schemaElement.TryGetProperty("data_sources", out _) || schemaElement.TryGetProperty("engineVersion", out _))
                {
                    details = new { detected = "schema_wrapper", keys = root.EnumerateObject().Select(p => p.Name).ToArray() };
                    return true;
                }
            }

            // Case B: directly schema object
            if (root.TryGetProperty("nodes", out _) && root.TryGetProperty("data_sources", out _))
            {
                details = new { detected = "schema_direct", keys = root.EnumerateObject().Select(p => p.Name).ToArray() };
                return true;
            }

            // Case C: graph-specification wrapper mistakenly passed to lint
            if (root.TryGetProperty("graph", out _) || (root.TryGetProperty("nodes", out _) && root.TryGetProperty("edges", out _)))
            {
                details = new { detected = "graph_payload", keys = root.EnumerateObject().Select(p => p.Name).ToArray() };
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unwraps the spec like the other detectors, then walks its expression with WalkExpr,
    /// collecting one message per bad offset, and returns true only when at least one problem was
    /// found. A spec without expression, a non-object spec and malformed JSON return false, leaving
    /// the verdict to the parser.
    /// </summary>
    private static bool TryDetectInvalidOffsetJson(string dslJson, out List<string> problems)
    {
        // The out list is assigned before the try, so it is set on every return path and is empty
        // when nothing was found.
        problems = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var root = doc.RootElement;

            JsonElement spec = root;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var dslSpec))
            {
                spec = dslSpec;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var dslSpec2))
            {
                spec = dslSpec2;
            }

            if (spec.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Try to find expression and walk it
            if (!spec.TryGetProperty("expression", out var expr)) return false;
            WalkExpr(expr, "expression", problems);
        }
        catch
        {
            return false;
        }

        return problems.Count > 0;
    }

    /// <summary>
    /// Recursive walk over the raw JSON expression. For shift and pct_change nodes it checks
    /// offset.minutes and offset.sessions, then descends into the children that belong to the
    /// node's kind, extending path so each message shows where the problem sits. Kind matching
    /// trims and lower-cases, so 'Shift' counts. Other kinds, such as source or
    /// intraday_bucket_stat, are leaves here, and their contents are not visited.
    /// </summary>
    private static void WalkExpr(JsonElement element, string path, List<string> problems)
    {
        if (element.ValueKind != JsonValueKind.Object) return;

        var kind = "";
        if (element.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String)
        {
            kind = (k.GetString() ?? "").Trim().ToLowerInvariant();
        }

        if (kind == "shift" || kind == "pct_change")
        {
            if (element.TryGetProperty("offset", out var off) && off.ValueKind == JsonValueKind.Object)
            {
                if (off.TryGetProperty("minutes", out var m) && m.ValueKind == JsonValueKind.Number)
                {
                    // Only whole numbers that fit in an int are judged, and of those, 0 or below
                    // is reported; for example minutes=-1 on the root yields
                    // 'expression.offset.minutes=-1 ist ungültig. Erwartet: int>0.'.
                    if (m.TryGetInt32(out var mi) && mi <= 0)
                    {
                        problems.Add($"{path}.offset.minutes={mi} ist ungültig. Erwartet: int>0.");
                    }
                }

                if (off.TryGetProperty("sessions", out var s) && s.ValueKind == JsonValueKind.Number)
                {
                    if (s.TryGetInt32(out var si) && si <= 0)
                    {
                        problems.Add($"{path}.offset.sessions={si} ist ungültig. Erwartet: int>0.");
                    }
                }
            }
        }

        // Recurse into common child properties
        switch (kind)
        {
            // shift and pct_change match both the offset check above and the descent below, so
            // their offsets are checked and their expr child is visited too.
            case "binary":
                if (element.TryGetProperty("left", out var left)) WalkExpr(left, path + ".left", problems);
                if (element.TryGetProperty("right", out var right)) WalkExpr(right, path + ".right", problems);
                break;

            // The cross nodes share the left/right shape of binary, so they recurse the same way.
            case "cross_up":
            case "cross_down":
                if (element.TryGetProperty("left", out var cl)) WalkExpr(cl, path + ".left", problems);
                if (element.TryGetProperty("right", out var cr)) WalkExpr(cr, path + ".right", problems);
                break;

            case "unary":
                if (element.TryGetProperty("arg", out var arg)) WalkExpr(arg, path + ".arg", problems);
                break;

            // All three branches of an if are visited, so offsets inside the condition are checked
            // just like those in then and else.
            case "if":
                if (element.TryGetProperty("condition", out var cond)) WalkExpr(cond, path + ".condition", problems);
                if (element.TryGetProperty("then", out var then)) WalkExpr(then, path + ".then", problems);
                if (element.TryGetProperty("else", out var els)) WalkExpr(els, path + ".else", problems);
                break;

            case "shift":
            case "rolling":
            case "rolling_mean":
            case "rolling_std":
            case "pct_change":
            case "ema":
            case "opening_range":
            case "session_value":
                if (element.TryGetProperty("expr", out var exprChild)) WalkExpr(exprChild, path + ".expr", problems);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Shared error text for the debugValueSeries rejection, returned by lint_dsl_json as its error
    /// field.
    /// </summary>
    internal const string DebugValueSeriesNotSupported = "DSL Spec: 'debugValueSeries' wird nicht unterstützt. Verwende 'debugOutputs' (Name + Expression).";

    /// <summary>
    /// Returns true when the unwrapped spec object has a debugValueSeries or debug_value_series
    /// property, whatever its value. Malformed JSON or a non-object spec returns false. Being
    /// internal, it is reachable from elsewhere in the assembly.
    /// </summary>
    internal static bool TryDetectUnsupportedDebugValueSeriesJson(string dslJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var root = doc.RootElement;

            JsonElement spec = root;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var dslSpec))
            {
                spec = dslSpec;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var dslSpec2))
            {
                spec = dslSpec2;
            }

            if (spec.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            return spec.TryGetProperty("debugValueSeries", out _) || spec.TryGetProperty("debug_value_series", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns a fixed description of the DSL built in code: output types, node kinds with fields
    /// and notes, data sources with their fields, and rules for modeling common requests. The only
    /// computed part is option_quote's fieldValues, read from the names of the
    /// SYSAFEN_DslOptionQuoteField enum. The data_sources entries have to stay in step with
    /// allowedSources and allowedFieldsBySource in CollectDslHardValidation. Otherwise the schema
    /// advertises values that create_dsl_indicator rejects, or leaves out values it accepts.
    /// </summary>
    [McpServerTool(Name = "get_dsl_schema")]
    [Description("Gibt die DSL-Spezifikation als JSON zurück: erlaubte Knotenarten, Operatoren, Datenquellen, Limits und Beispiele.")]
    public async Task<string> GetDslSchema()
    {
        // Same single yield as in lint_dsl_json; the rest of the body is synchronous.
        await Task.Yield();

        var schema = new Dictionary<string, object?>
        {
            ["engineVersion"] = "1",
            ["output_types"] = new[] { "Decimal", "Bool", "Int" },
            ["nodes"] = new Dictionary<string, object?>
            {
                ["const"] = new { fields = new[] { "value" }, optional = new[] { "unit" }, valueTypes = new[] { "number", "bool", "string" }, units = new[] { "percent", "%", "fraction", "raw" }, notes = new[] { "Wenn unit='percent' oder value als String mit '%' angegeben ist (z.B. '0.1%'), wird automatisch X/100 als Bruch gespeichert.", "Wichtig: pct_change liefert bereits den Bruch (0.001 = 0.1%)." } },
                ["source"] = new { fields = new[] { "data_source" }, optional = new[] { "field" } },
                ["intraday_bucket_stat"] = new
                {
                    fields = new[] { "data_source", "metric" },
                    optional = new[] { "lookback_years", "from_date", "to_date", "weekday", "weekday_bitmask" },
                    data_source = new[] { "SPX_MINUTE" },
                    metric = new[] { "close_minus_open", "minute_close_minus_open" },
                    notes = new[] { "Enterprise v1: deterministisch & extrem performant via Cache.", "Empfehlung: persistValuesToDatabase=true (sonst wird die Serie bei Bedarf erneut berechnet).", "Semantik: liefert pro Timestamp den historischen Durchschnitt für den Minute-Slot (Session-Minute) über die letzten N Jahre.", "metric='close_minus_open' bedeutet: Close(minute) - Open(SessionOpen) für jeden Tag, dann Durchschnitt pro Minute-Slot.", "metric='minute_close_minus_open' bedeutet: Close(dieser Minute) - Open(dieser Minute) für jeden Tag, dann Durchschnitt pro Minute-Slot.", "Zeitraum: Entweder lookback_years (rolling, Anchor=BacktestEndDate) ODER fixer Zeitraum (from_date/to_date, YYYY-MM-DD).", "Optional: weekday/weekday_bitmask um die Aggregation auf bestimmte Wochentage zu filtern (z.B. Debug-Serien pro Wochentag)." }
                },
                ["unary"] = new { fields = new[] { "op", "arg" }, operators = new[] { "abs", "not", "neg" } },
                ["binary"] = new { fields = new[] { "op", "left", "right" }, operators = new[] { "add", "sub", "mul", "div", "and", "or", "gt", "gte", "lt", "lte", "eq", "neq" } },
                ["if"] = new { fields = new[] { "condition", "then", "else" } },
                ["shift"] = new { fields = new[] { "expr", "offset" }, offsetConstraints = new { minutes = "int>0", sessions = "int>0" }, notes = new[] { "WICHTIG: offset.minutes/offset.sessions müssen > 0 sein. Negative oder 0 Offsets sind ungültig (werden nicht still 'geklemmt').", "Für 'vorherige Minute' nutze: { kind:'shift', expr:..., offset:{ minutes: 1 } }." } },
                ["rolling"] = new { fields = new[] { "op", "expr", "window" }, ops = new[] { "sum", "max", "min", "mean", "std" }, window = new { fields = new[] { "minute", "session" }, constraints = "int>0" } },
                ["rolling_mean"] = new { fields = new[] { "expr", "window" }, notes = new[] { "Alias für rolling(op='mean', ...). Reduziert LLM-Fehler und AST-Größe." } },
                ["rolling_std"] = new { fields = new[] { "expr", "window" }, notes = new[] { "Alias für rolling(op='std', ...). Population-Std (Varianz über n)." } },
                ["pct_change"] = new { fields = new[] { "expr", "offset" }, offsetConstraints = new { minutes = "int>0", sessions = "int>0" }, notes = new[] { "WICHTIG: offset.minutes/offset.sessions müssen > 0 sein. Negative oder 0 Offsets sind ungültig.", "pct_change liefert einen Bruch (0.001 = 0.1%)." } },
                ["ema"] = new { fields = new[] { "expr", "period" }, notes = new[] { "EMA ist stateful/rekursiv und läuft CONTINUOUS über den Datensatz (kein Tages-Reset).", "Formel: EMA_t = α*x_t + (1-α)*EMA_{t-1}, α = 2/(period+1).", "Seed: erster nicht-null Inputwert => EMA existiert ab der ersten Minute mit Daten." } },
                ["opening_range"] = new { fields = new[] { "expr", "minutes" }, optional = new[] { "mode" }, modes = new[] { "points", "percent_of_open" }, notes = new[] { "Berechnet High-Low der ERSTEN N Minuten ab Session-Open (nicht trailing window).", "mode='points' => Punkte; mode='percent_of_open' => (High-Low)/Open (Bruch, 0.001 = 0.1%)." } },
                ["session_value"] = new { fields = new[] { "mode", "expr" }, modes = new[] { "session_open", "session_close", "prev_session_close", "next_session_open" } },
                ["cross_up"] = new { fields = new[] { "left", "right" }, notes = new[] { "Bool: left kreuzt right nach oben (now: left>right AND prev: left<=right).", "Ersetzt das fehleranfällige Shift+Compare Muster." } },
                ["cross_down"] = new { fields = new[] { "left", "right" }, notes = new[] { "Bool: left kreuzt right nach unten (now: left<right AND prev: left>=right).", "Ersetzt das fehleranfällige Shift+Compare Muster." } },
                ["session_ms"] = new { fields = Array.Empty<string>(), optional = Array.Empty<string>(), notes = new[] { "Millisecond-Zeitfunktion: ms seit Session-Open (0 am Open, dann +60000 pro Minute im Minute-Grid).", "Typisch für Zeitfilter: (session_ms >= 30min) AND (session_ms < 90min)." } },
                ["ms_of_day"] = new { fields = Array.Empty<string>(), optional = Array.Empty<string>(), notes = new[] { "Millisecond-Zeitfunktion: ms seit 00:00 (Tagesbeginn) basierend auf dem aktuellen Timestamp.", "Typisch für Zeitfilter: ms_of_day >= 36000000 (10:00) AND ms_of_day < 39600000 (11:00)." } },
                ["option_quote"] = new
                {
                    fields = new[] { "selector", "field", "granularity" },
                    granularity = new[] { "MINUTE", "DAY" },
                    fieldValues = Enum.GetNames(typeof(SYSAFEN_DslOptionQuoteField))
                }
            },
            ["data_sources"] = new object[]
            {
                new { id = "SPX_MINUTE", description = "SPX Minutenwerte (index_data).", fields = new[] { "value", "open", "high", "low", "close", "volume", "count" } },
                new { id = "SPX_SECOND", description = "SPX Sekundenwerte (index_data_seconds).", fields = new[] { "value", "open", "high", "low", "close", "volume", "count" } },
                new { id = "SPX_EMA", description = "EMA auf Minutenbasis.", fields = new[] { "ema_5", "ema_20", "ema_40" } },
                new { id = "SPX_SMA", description = "SMA auf Minutenbasis.", fields = new[] { "sma_5", "sma_20", "sma_40" } },
                new { id = "SPX_FLUCTUATION", description = "Fluctuation auf Minutenbasis.", fields = new[] { "fluc_5", "fluc_20", "fluc_40" } },
                new { id = "SPX_EOD", description = "Exakte Tageswerte aus index_data_eod.", fields = new[] { "open", "close" } },
                new { id = "SYSAFEN_EVENT", description = "Calendar Events Marker (0/1) aus events. field muss event_typ_id sein (z.B. '4' für FED).", fields = new[] { "<event_typ_id>" } }
            },
            ["professional_rules"] = new object[]
            {
                new { name = "Overnight Gap exakt", rule = "Für Overnight Gap (Open heute - Close vorher) nutze SPX_EOD field open/close. Nicht aus SPX_MINUTE approximieren." },
                new { name = "Bool", rule = "Vergleiche liefern Bool. Vermeide if(cond){true}else{false}." },
                new { name = "Prozent normalisieren", rule = "Wenn der User Prozent erwähnt: X% => X/100 als Bruch modellieren. Für DSL kannst du const.value als '0.1%' schreiben oder unit='percent' verwenden. pct_change liefert bereits Bruch." },
                new { name = "Availability-First (GLOBAL)", rule = "GLOBAL: Prüfe zuerst, ob die exakt verlangte Größe direkt als data_source+field existiert (Schema ist Source-of-Truth). Wenn nicht verfügbar: leite sie deterministisch via DSL ab (z.B. ema(expr,period), rolling(sum)/n). Wenn weder verfügbar noch ableitbar: frage gezielt nach oder nenne Alternativen." },
                new { name = "Opening Range", rule = "Für 'Opening Range der ersten N Minuten ab Open' nutze opening_range(expr=SPX_MINUTE, minutes=N, mode='percent_of_open' oder 'points'). Rolling-Fenster sind trailing und oft falsch." },
                new { name = "Intraday Bucket Stats", rule = "Für 'Durchschnitt (Close-Open) pro MinuteSlot über X Jahre' nutze intraday_bucket_stat(data_source='SPX_MINUTE', metric='close_minus_open', lookback_years=X)." },
                new { name = "Zeitfilter", rule = "Für Zeitfenster nutze ms_of_day oder session_ms. Beispiel: 10:00–11:00 => ms_of_day >= 36000000 AND ms_of_day < 39600000." },
                new { name = "Options", rule = "option_quote.granularity nur MINUTE oder DAY." }
            }
        };

        // The result is wrapped as {ok:true, schema}, exactly the shape TryDetectDslSchemaPayload
        // recognizes as case A when it is passed back into lint_dsl_json.
        return JsonSerializer.Serialize(new { ok = true, schema }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Parses the spec and renders its expression as German prose through ExplainExpression, which
    /// also collects every data source it meets. The response adds the output type, the null
    /// handling, the session open and close as HH:mm, and the same heuristic warnings lint uses. No
    /// pre-detectors or hard validation run here, so a parser exception is the only failure,
    /// reported as ok=false.
    /// </summary>
    [McpServerTool(Name = "explain_dsl_json")]
    [Description("Erklärt ein DSL JSON in verständlichen Worten (inkl. verwendete Datenquellen) und gibt Hinweise/Warnungen zurück.")]
    public async Task<string> ExplainDslJson(
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json)
    {
        await Task.Yield();

        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            return JsonSerializer.Serialize(new { ok = false, error = "dsl_json darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        try
        {
            var dsl = SYSAFEN_DslSpec.ParseFromConfigJson(dsl_json);

            // The set ignores case, so 'spx_minute' and 'SPX_MINUTE' collapse into one entry,
            // keeping the spelling met first; the list is sorted before it is returned.
            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var text = ExplainExpression(dsl.Expression, sources);
            var warnings = CollectDslWarnings(dsl.Expression);

            return JsonSerializer.Serialize(new
            {
                ok = true,
                outputType = dsl.OutputType.ToString(),
                nullHandling = dsl.NullHandling.ToString(),
                session = new { open = dsl.Session.SessionOpen.ToString("HH:mm"), close = dsl.Session.SessionClose.ToString("HH:mm") },
                explanation = text,
                dataSources = sources.OrderBy(s => s).ToArray(),
                warnings
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    /// <summary>
    /// Starts a fresh list and lets Walk append to it, so each call returns only the warnings for
    /// the given expression; lint_dsl_json may append its own entry to the returned list
    /// afterwards.
    /// </summary>
    private static List<string> CollectDslWarnings(SYSAFEN_DslExpression expression)
    {
        var warnings = new List<string>();
        Walk(expression, warnings);
        return warnings;
    }

    // Hard validation: reject unknown data_source/field to avoid compile-time/runtime surprises.
    private static (List<string> unknownSources, List<string> unknownFields) CollectDslHardValidation(SYSAFEN_DslExpression expression)
    {
        // Walks the parsed tree with a local recursive function and fills two case-insensitive
        // sets. One holds sources outside the allowed set; the other holds fields, written as
        // 'SOURCE.field', that are not listed for their source. The sets drop duplicates, so a
        // source used in many nodes is listed once, and both results are returned sorted. Nodes
        // without a case, such as constants, session_ms, ms_of_day or option_quote, add nothing.
        var unknownSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unknownFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Seven sources are accepted, one more than create_data_indicator allows: SPX_EOD exists
        // only for DSL expressions.
        var allowedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SPX_MINUTE",
            "SPX_SECOND",
            "SPX_EMA",
            "SPX_SMA",
            "SPX_FLUCTUATION",
            "SPX_EOD",
            "SYSAFEN_EVENT"
        };

        // SYSAFEN_EVENT has no entry because its field is a numeric event id checked separately;
        // every other allowed source has a fixed field list.
        var allowedFieldsBySource = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["SPX_EOD"] = new HashSet<string>(new[] { "open", "close" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_MINUTE"] = new HashSet<string>(new[] { "value", "open", "high", "low", "close", "volume", "count" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_SECOND"] = new HashSet<string>(new[] { "value", "open", "high", "low", "close", "volume", "count" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_EMA"] = new HashSet<string>(new[] { "ema_5", "ema_20", "ema_40" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_SMA"] = new HashSet<string>(new[] { "sma_5", "sma_20", "sma_40" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_FLUCTUATION"] = new HashSet<string>(new[] { "fluc_5", "fluc_20", "fluc_40" }, StringComparer.OrdinalIgnoreCase)
        };

        void WalkHard(SYSAFEN_DslExpression expr)
        {
            switch (expr)
            {
                case SYSAFEN_DslSourceExpression src:
                {
                    var ds = (src.DataSource ?? "").Trim();
                    // An unknown but blank source is not recorded. An unknown non-blank source is
                    // recorded in trimmed form, and its field is not examined, since there is no
                    // list to check it against.
                    if (!allowedSources.Contains(ds))
                    {
                        if (!string.IsNullOrWhiteSpace(ds)) unknownSources.Add(ds);
                        break;
                    }

                    // SYSAFEN_EVENT expects field to be a numeric event_typ_id (0..int.MaxValue).
                    if (string.Equals(ds, "SYSAFEN_EVENT", StringComparison.OrdinalIgnoreCase))
                    {
                        var f = (src.Field ?? "").Trim();
                        // Examples: field '4' passes; 'FED' records 'SYSAFEN_EVENT.FED'; an absent
                        // or blank field records 'SYSAFEN_EVENT.<missing>'; '-1' parses but fails
                        // the non-negative rule.
                        if (string.IsNullOrWhiteSpace(f) || !int.TryParse(f, out var evtId) || evtId < 0)
                        {
                            unknownFields.Add(ds + "." + (string.IsNullOrWhiteSpace(f) ? "<missing>" : f));
                        }
                        break;
                    }

                    // A blank field is not checked here. A present field must match its source's
                    // list after trimming, ignoring case, so 'EMA_20' on SPX_EMA passes while
                    // 'ema_10' is recorded as 'SPX_EMA.ema_10'.
                    if (!string.IsNullOrWhiteSpace(src.Field) && allowedFieldsBySource.TryGetValue(ds, out var allowed))
                    {
                        var f = src.Field.Trim();
                        if (!allowed.Contains(f))
                        {
                            unknownFields.Add(ds + "." + f);
                        }
                    }
                    break;
                }

                // The remaining cases only descend, visiting every child expression of the node,
                // so sources nested at any depth are checked.
                case SYSAFEN_DslSessionValueExpression sess:
                    WalkHard(sess.Expression);
                    break;

                case SYSAFEN_DslUnaryExpression un:
                    WalkHard(un.Argument);
                    break;

                case SYSAFEN_DslBinaryExpression bin:
                    WalkHard(bin.Left);
                    WalkHard(bin.Right);
                    break;

                case SYSAFEN_DslCrossUpExpression cu:
                    WalkHard(cu.Left);
                    WalkHard(cu.Right);
                    break;

                case SYSAFEN_DslCrossDownExpression cd:
                    WalkHard(cd.Left);
                    WalkHard(cd.Right);
                    break;

                case SYSAFEN_DslIfExpression iff:
                    WalkHard(iff.Condition);
                    WalkHard(iff.ThenExpression);
                    WalkHard(iff.ElseExpression);
                    break;

                case SYSAFEN_DslShiftExpression sh:
                    WalkHard(sh.Expression);
                    break;

                case SYSAFEN_DslRollingExpression roll:
                    WalkHard(roll.Expression);
                    break;

                case SYSAFEN_DslPctChangeExpression pct:
                    WalkHard(pct.Expression);
                    break;

                case SYSAFEN_DslEmaExpression ema:
                    WalkHard(ema.Expression);
                    break;

                case SYSAFEN_DslOpeningRangeExpression orng:
                    WalkHard(orng.Expression);
                    break;

                // For intraday_bucket_stat only the source is checked; no child is visited and no
                // field is examined.
                case SYSAFEN_DslIntradayBucketStatExpression ib:
                    var bucketSource = (ib.DataSource ?? "").Trim();
                    if (!allowedSources.Contains(bucketSource) && !string.IsNullOrWhiteSpace(bucketSource)) unknownSources.Add(bucketSource);
                    break;
            }
        }

        WalkHard(expression);
        // Both sets are sorted before conversion, so repeated calls on the same spec give
        // identical lists.
        return (unknownSources.OrderBy(s => s).ToList(), unknownFields.OrderBy(s => s).ToList());
    }

    /// <summary>
    /// Recursively collects advisory warnings. For if nodes it flags the redundant
    /// if(cond){true}else{false}. For binary nodes it applies several heuristics before descending
    /// into both sides, so one expression can yield more than one warning. Example:
    /// gt(sub(session_open(SPX_MINUTE), prev_session_close(SPX_MINUTE)), 20) gives the threshold
    /// warning at the gt node, then the approximation warning when the walk reaches the sub node.
    /// Node types without a case, such as sources and constants, end the recursion.
    /// </summary>
    private static void Walk(SYSAFEN_DslExpression expression, List<string> warnings)
    {
        switch (expression)
        {
            case SYSAFEN_DslIfExpression iff:
                // Only the exact true-then, false-else order is flagged;
                // if(cond){false}else{true}, which is a negation, produces no warning.
                if (iff.ThenExpression is SYSAFEN_DslConstantBoolExpression thenBool &&
                    iff.ElseExpression is SYSAFEN_DslConstantBoolExpression elseBool)
                {
                    if (thenBool.Value && !elseBool.Value)
                    {
                        warnings.Add("Unnötiges Muster: if(Bedingung){true}else{false}. Nutze direkt die Bedingung als Bool.");
                    }
                }

                Walk(iff.Condition, warnings);
                Walk(iff.ThenExpression, warnings);
                Walk(iff.ElseExpression, warnings);
                break;

            case SYSAFEN_DslBinaryExpression bin:
                // Heuristic: Overnight Gap from minute source
                if (string.Equals(bin.Operator, "sub", StringComparison.OrdinalIgnoreCase))
                {
                    // Order matters: only session_open on the left minus prev_session_close on the
                    // right matches, both directly over SPX_MINUTE; the reverse subtraction is not
                    // flagged.
                    if (LooksLikeSessionOpenOnMinuteSource(bin.Left) && LooksLikePrevSessionCloseOnMinuteSource(bin.Right))
                    {
                        warnings.Add("Overnight-Gap wird aus SPX_MINUTE approximiert. Für exakte Tages-Open/Close nutze SPX_EOD mit field 'open'/'close'.");
                    }
                }

                // Heuristic: compare Open > PrevClose without any normalization
                if (IsComparison(bin.Operator))
                {
                    // The same pair under a comparison operator compares price levels rather than
                    // a gap size, hence the hint to subtract first and compare the difference.
                    if (LooksLikeSessionOpenOnMinuteSource(bin.Left) && LooksLikePrevSessionCloseOnMinuteSource(bin.Right))
                    {
                        warnings.Add("Vergleich Open > PrevClose ist NICHT 'Gap > 20'. Für Gap: (Open - PrevClose) > 20 und idealerweise SPX_EOD nutzen.");
                    }
                }

                // Opening range (ORB) trailing-window detection
                if (LooksLikeOpeningRangeTrailingWindowPattern(bin))
                {
                    warnings.Add("Opening-Range Pattern erkannt, aber das ist ein TRAILING Rolling-Fenster (letzte N Minuten). Für 'erste N Minuten ab Session-Open' nutze opening_range(expr=SPX_MINUTE, minutes=N, mode='percent_of_open' oder 'points').");
                }

                // Percent constant vs pct_change/abs(pct_change)
                if (IsComparison(bin.Operator))
                {
                    // Fires when either side is pct_change or abs(pct_change) and either side is a
                    // numeric constant; the constant is taken from the left first, then from the
                    // right.
                    if (LooksLikePctChangeOrAbsPctChange(bin.Left) || LooksLikePctChangeOrAbsPctChange(bin.Right))
                    {
                        if (TryGetConstantDecimal(bin.Left, out _) || TryGetConstantDecimal(bin.Right, out _))
                        {
                            var c = TryGetConstantDecimal(bin.Left, out var lc) ? lc : (TryGetConstantDecimal(bin.Right, out var rc) ? rc : 0m);
                            // Only constants strictly between 0 and 1 give the percent hint.
                            // Example: abs(pct_change(x)) gt 0.1 gives c=0.1 and the hint, while a
                            // constant of 0, 1 or 5 gives none.
                            if (c > 0m && c < 1m)
                            {
                                warnings.Add("Hinweis zu Prozent: pct_change liefert einen BRUCH (z.B. 0.001 = 0.1%). Wenn du im Text Prozent meinst, nutze '0.1%' (String) oder const.unit='percent' bzw. teile durch 100.");
                            }
                        }
                    }
                }

                if (string.Equals(bin.Operator, "gt", StringComparison.OrdinalIgnoreCase))
                {
                    // Matches the full overnight-gap threshold shape gt(sub(open, prevClose),
                    // constant); only gt is matched here, not gte or the reversed lt form.
                    if (bin.Left is SYSAFEN_DslBinaryExpression leftBin &&
                        string.Equals(leftBin.Operator, "sub", StringComparison.OrdinalIgnoreCase) &&
                        LooksLikeSessionOpenOnMinuteSource(leftBin.Left) &&
                        LooksLikePrevSessionCloseOnMinuteSource(leftBin.Right) &&
                        bin.Right is SYSAFEN_DslConstantExpression)
                    {
                        warnings.Add("Overnight-Gap mit Schwellwert erkannt, aber Basis ist SPX_MINUTE. Für professionelle, exakte Werte nutze SPX_EOD open/close.");
                    }
                }

                // Children are walked after all checks on this node, so warnings for an outer node
                // come before those of its inner nodes.
                Walk(bin.Left, warnings);
                Walk(bin.Right, warnings);
                break;

            case SYSAFEN_DslCrossUpExpression cu:
                Walk(cu.Left, warnings);
                Walk(cu.Right, warnings);
                break;

            case SYSAFEN_DslCrossDownExpression cd:
                Walk(cd.Left, warnings);
                Walk(cd.Right, warnings);
                break;

            case SYSAFEN_DslUnaryExpression un:
                Walk(un.Argument, warnings);
                break;

            case SYSAFEN_DslShiftExpression sh:
                Walk(sh.Expression, warnings);
                break;

            case SYSAFEN_DslRollingExpression roll:
                Walk(roll.Expression, warnings);
                break;

            case SYSAFEN_DslPctChangeExpression pct:
                Walk(pct.Expression, warnings);
                break;

            case SYSAFEN_DslEmaExpression ema:
                Walk(ema.Expression, warnings);
                break;

            case SYSAFEN_DslOpeningRangeExpression orng:
                Walk(orng.Expression, warnings);
                break;

            case SYSAFEN_DslSessionValueExpression sess:
                Walk(sess.Expression, warnings);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Accepts both the word operators and the symbol forms after trimming and lower-casing, so '
    /// GT ' and '&gt;=' both count; add, sub, mul, div, and, or are not comparisons here.
    /// </summary>
    private static bool IsComparison(string op)
    {
        var v = op.Trim().ToLowerInvariant();
        return v == "gt" || v == "lt" || v == "eq" || v == ">=" || v == "<=" || v == "==" || v == "!=" || v == "gte" || v == "lte" || v == "neq" || v == "<" || v == ">";
    }

    /// <summary>
    /// True only for session_value with mode session_open whose inner expression is directly an
    /// SPX_MINUTE source. A source wrapped in any other node, or another source such as SPX_EOD,
    /// does not match, so the gap warnings stay silent for EOD-based formulas.
    /// </summary>
    private static bool LooksLikeSessionOpenOnMinuteSource(SYSAFEN_DslExpression expr)
    {
        if (expr is not SYSAFEN_DslSessionValueExpression sess)
        {
            return false;
        }

        if (!string.Equals(sess.Mode, "session_open", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (sess.Expression is not SYSAFEN_DslSourceExpression src)
        {
            return false;
        }

        return string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mirror of the previous check for mode prev_session_close directly over an SPX_MINUTE source.
    /// </summary>
    private static bool LooksLikePrevSessionCloseOnMinuteSource(SYSAFEN_DslExpression expr)
    {
        if (expr is not SYSAFEN_DslSessionValueExpression sess)
        {
            return false;
        }

        if (!string.Equals(sess.Mode, "prev_session_close", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (sess.Expression is not SYSAFEN_DslSourceExpression src)
        {
            return false;
        }

        return string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only SYSAFEN_DslConstantExpression counts. Boolean constants are a separate type and report
    /// false, with value set to 0.
    /// </summary>
    private static bool TryGetConstantDecimal(SYSAFEN_DslExpression expr, out decimal value)
    {
        if (expr is SYSAFEN_DslConstantExpression c)
        {
            value = c.Value;
            return true;
        }

        value = 0m;
        return false;
    }

    /// <summary>
    /// Matches pct_change directly or wrapped in exactly one abs; neg(pct_change) and
    /// abs(abs(pct_change)) do not match.
    /// </summary>
    private static bool LooksLikePctChangeOrAbsPctChange(SYSAFEN_DslExpression expr)
    {
        if (expr is SYSAFEN_DslPctChangeExpression)
        {
            return true;
        }

        if (expr is SYSAFEN_DslUnaryExpression un && string.Equals(un.Operator, "abs", StringComparison.OrdinalIgnoreCase) && un.Argument is SYSAFEN_DslPctChangeExpression)
        {
            return true;
        }

        return false;
    }

    // Detects: comparison(div(sub(max(expr, N), min(expr, N)), sessionOpen(expr)), constant)
    private static bool LooksLikeOpeningRangeTrailingWindowPattern(SYSAFEN_DslBinaryExpression bin)
    {
        // The node itself must be a comparison. The chain of checks below then demands
        // div(sub(rolling max, rolling min), session_open) over SPX_MINUTE with equal minute
        // windows, e.g. (max over 30 minutes minus min over 30 minutes) divided by the session
        // open, compared with 0.005.
        if (!IsComparison(bin.Operator))
        {
            return false;
        }

        // The first binary side must be div()
        var divSide = bin.Left as SYSAFEN_DslBinaryExpression ?? bin.Right as SYSAFEN_DslBinaryExpression;

        // The left side is used when it is a binary node, otherwise the right. When both sides are
        // binary only the left is examined, so a constant may sit on either side, but the div has
        // to be the first binary side found.
        if (divSide == null)
        {
            return false;
        }

        if (!string.Equals(divSide.Operator, "div", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // div(sub(...), sessionOpen(...))
        if (!LooksLikeSessionOpenOnMinuteSource(divSide.Right))
        {
            return false;
        }

        if (divSide.Left is not SYSAFEN_DslBinaryExpression subBin)
        {
            return false;
        }

        if (!string.Equals(subBin.Operator, "sub", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // sub(max(expr, window), min(expr, window)) => left is max rolling, right is min rolling with same window
        if (!LooksLikeRollingExtremumOnMinuteSource(subBin.Left, "max", out var leftWindowSize))
        {
            return false;
        }

        if (!LooksLikeRollingExtremumOnMinuteSource(subBin.Right, "min", out var rightWindowSize))
        {
            return false;
        }

        // Both sizes must be set; LooksLikeRollingExtremumOnMinuteSource sets one only when all
        // its checks pass, so this is a second guard.
        if (!leftWindowSize.HasValue || !rightWindowSize.HasValue)
        {
            return false;
        }

        // Windows of different length, such as a max over 30 and a min over 15 minutes, do not
        // count as the pattern.
        return leftWindowSize.Value == rightWindowSize.Value;
    }

    /// <summary>
    /// Checks for rolling with op expectedOp directly over an SPX_MINUTE source and a window unit
    /// of minute or minutes, ignoring case. It reports the window size and returns true only when
    /// that size is above 0. Session windows or a wrapped source make it false.
    /// </summary>
    private static bool LooksLikeRollingExtremumOnMinuteSource(SYSAFEN_DslExpression expr, string expectedOp, out int? windowSize)
    {
        windowSize = null;

        if (expr is not SYSAFEN_DslRollingExpression roll)
        {
            return false;
        }

        if (!string.Equals(roll.Operator, expectedOp, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (roll.Expression is not SYSAFEN_DslSourceExpression src)
        {
            return false;
        }

        if (!string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // window kind must be minutes for minute source
        if (!string.Equals(roll.Window.Unit, "minute", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(roll.Window.Unit, "minutes", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        windowSize = roll.Window.Size;
        return (windowSize ?? 0) > 0;
    }

    /// <summary>
    /// Builds the German explanation recursively. Each node type maps to a phrase, and children are
    /// explained first and embedded in parentheses. Every source met along the way is added to
    /// sources. Nodes without a case, intraday_bucket_stat among them, fall to the default text
    /// naming the runtime type instead of failing.
    /// </summary>
    private static string ExplainExpression(SYSAFEN_DslExpression expression, ISet<string> sources)
    {
        switch (expression)
        {
            case SYSAFEN_DslConstantExpression c:
                // Uses the current culture's decimal formatting, so 0.5 may read '0,5' on a German
                // locale.
                return c.Value.ToString();

            case SYSAFEN_DslConstantBoolExpression b:
                return b.Value ? "WAHR" : "FALSCH";

            case SYSAFEN_DslSourceExpression src:
                // Sources are recorded as written in the spec; the comparer of the caller's set
                // decides whether differently cased names merge.
                sources.Add(src.DataSource);
                return ExplainSource(src);

            case SYSAFEN_DslSessionValueExpression sess:
                return ExplainSessionValue(sess, sources);

            case SYSAFEN_DslSessionMsExpression:
                return "Zeit seit Session-Open (ms)";

            case SYSAFEN_DslMsOfDayExpression:
                return "Zeit seit Tagesbeginn (ms)";

            case SYSAFEN_DslUnaryExpression un:
                return ExplainUnary(un, sources);

            case SYSAFEN_DslBinaryExpression bin:
                return ExplainBinary(bin, sources);

            case SYSAFEN_DslCrossUpExpression cu:
                return $"Cross-Up: ({ExplainExpression(cu.Left, sources)}) kreuzt ({ExplainExpression(cu.Right, sources)}) nach oben";

            case SYSAFEN_DslCrossDownExpression cd:
                return $"Cross-Down: ({ExplainExpression(cd.Left, sources)}) kreuzt ({ExplainExpression(cd.Right, sources)}) nach unten";

            case SYSAFEN_DslIfExpression iff:
                return $"WENN ({ExplainExpression(iff.Condition, sources)}) DANN ({ExplainExpression(iff.ThenExpression, sources)}) SONST ({ExplainExpression(iff.ElseExpression, sources)})";

            case SYSAFEN_DslShiftExpression sh:
                // Minutes take precedence over sessions. With offset {minutes:1} the text ends '…
                // vor 1 Minuten', with {sessions:2} it ends '… vor 2 Sessions', and with neither
                // it says '0 Sessions'.
                var shiftOff = sh.Offset.Minutes != null ? $"{sh.Offset.Minutes} Minuten" : (sh.Offset.Sessions?.ToString() ?? "0") + " Sessions";
                return ExplainExpression(sh.Expression, sources) + $" vor {shiftOff}";

            case SYSAFEN_DslRollingExpression roll:
                return $"{roll.Operator.ToUpperInvariant()} über Fenster ({roll.Window.Size} {roll.Window.Unit}) von {ExplainExpression(roll.Expression, sources)}";

            case SYSAFEN_DslPctChangeExpression pct:
                var pctOff = pct.Offset.Minutes != null ? $"{pct.Offset.Minutes} Minuten" : (pct.Offset.Sessions?.ToString() ?? "0") + " Sessions";
                return $"prozentuale Veränderung von {ExplainExpression(pct.Expression, sources)} gegenüber vor {pctOff}";

            case SYSAFEN_DslEmaExpression ema:
                return $"EMA({ema.Period}) von {ExplainExpression(ema.Expression, sources)} (continuous, kein Tages-Reset)";

            case SYSAFEN_DslOpeningRangeExpression orng:
                // A missing mode is described as points, and so is any mode other than
                // percent_of_open.
                var p = (orng.Mode ?? "points").Trim().ToLowerInvariant();
                var md = p == "percent_of_open" ? "als Prozent vom Open" : "in Punkten";
                return $"Opening-Range (High-Low) der ersten {orng.Minutes} Minuten ab Session-Open {md} von {ExplainExpression(orng.Expression, sources)}";

            case SYSAFEN_DslOptionQuoteExpression optQuote:
                // The selector is described only by its runtime type name, and an option_quote
                // node adds nothing to the source list.
                return $"Optionswert {optQuote.Field} ({optQuote.Granularity}) über Selector {optQuote.Selector.GetType().Name}";

            default:
                return "(unbekannter Ausdruck: " + expression.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Maps known sources and fields to fixed German labels. Fields are trimmed and lower-cased for
    /// matching, but an unmatched field is shown as given. For SPX_MINUTE and SPX_SECOND an absent
    /// field reads as the plain price label; for SPX_EMA and SPX_SMA an absent field is shown as
    /// ema_20 or sma_20, in the text only.
    /// </summary>
    private static string ExplainSource(SYSAFEN_DslSourceExpression src)
    {
        if (string.Equals(src.DataSource, "SPX_EOD", StringComparison.OrdinalIgnoreCase))
        {
            var f = (src.Field ?? "").Trim().ToLowerInvariant();
            if (f == "open") return "Tages-Eröffnungskurs (EOD)";
            if (f == "close") return "Tages-Schlusskurs (EOD)";
            return "SPX Tagesdaten (EOD)";
        }

        if (string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase))
        {
            var f = (src.Field ?? "value").Trim().ToLowerInvariant();
            return f switch
            {
                "value" or "" => "SPX Kurs (Minute)",
                "open" => "SPX Open (Minute)",
                "high" => "SPX High (Minute)",
                "low" => "SPX Low (Minute)",
                "close" => "SPX Close (Minute)",
                "volume" => "SPX Volume (Minute)",
                "count" => "SPX Count (Minute)",
                _ => "SPX_MINUTE (" + src.Field + ")"
            };
        }

        if (string.Equals(src.DataSource, "SPX_SECOND", StringComparison.OrdinalIgnoreCase))
        {
            var f = (src.Field ?? "value").Trim().ToLowerInvariant();
            return f switch
            {
                "value" or "" => "SPX Kurs (Sekunde)",
                "open" => "SPX Open (Sekunde)",
                "high" => "SPX High (Sekunde)",
                "low" => "SPX Low (Sekunde)",
                "close" => "SPX Close (Sekunde)",
                "volume" => "SPX Volume (Sekunde)",
                "count" => "SPX Count (Sekunde)",
                _ => "SPX_SECOND (" + src.Field + ")"
            };
        }

        if (string.Equals(src.DataSource, "SPX_EMA", StringComparison.OrdinalIgnoreCase))
        {
            return "SPX EMA (" + (src.Field ?? "ema_20") + ")";
        }

        if (string.Equals(src.DataSource, "SPX_SMA", StringComparison.OrdinalIgnoreCase))
        {
            return "SPX SMA (" + (src.Field ?? "sma_20") + ")";
        }

        // Any other source, SYSAFEN_EVENT included, is shown as the source name plus the field in
        // parentheses when there is one, e.g. 'SYSAFEN_EVENT (4)'.
        return src.DataSource + (src.Field == null ? "" : " (" + src.Field + ")");
    }

    /// <summary>
    /// The inner expression is explained before the mode is read, so its sources are collected even
    /// for an unknown mode, which is rendered as 'mode(inner)'.
    /// </summary>
    private static string ExplainSessionValue(SYSAFEN_DslSessionValueExpression sess, ISet<string> sources)
    {
        var inner = ExplainExpression(sess.Expression, sources);
        var mode = sess.Mode.Trim().ToLowerInvariant();

        return mode switch
        {
            "session_open" => "Erster Wert des Tages (" + inner + ")",
            "session_close" => "Letzter Wert des Tages (" + inner + ")",
            "prev_session_close" => "Schlusskurs vom vorherigen Handelstag (" + inner + ")",
            "next_session_open" => "Eröffnungskurs vom nächsten Handelstag (" + inner + ")",
            _ => mode + "(" + inner + ")"
        };
    }

    /// <summary>
    /// The operator is matched ignoring case and surrounding whitespace; an unknown operator is
    /// shown as given, wrapped around the argument text.
    /// </summary>
    private static string ExplainUnary(SYSAFEN_DslUnaryExpression unary, ISet<string> sources)
    {
        var op = unary.Operator.Trim().ToLowerInvariant();
        var arg = ExplainExpression(unary.Argument, sources);

        return op switch
        {
            "abs" => "Betrag von (" + arg + ")",
            "not" => "NICHT (" + arg + ")",
            "neg" => "Negativ von (" + arg + ")",
            _ => unary.Operator + "(" + arg + ")"
        };
    }

    /// <summary>
    /// Both sides are explained before the operator is chosen, so sources are recorded left side
    /// first. Word and symbol forms give the same phrase, e.g. 'gte' and '&gt;=' both read 'ist
    /// größer oder gleich', and an unknown operator falls back to 'op(left, right)'.
    /// </summary>
    private static string ExplainBinary(SYSAFEN_DslBinaryExpression bin, ISet<string> sources)
    {
        var op = bin.Operator.Trim().ToLowerInvariant();
        var left = ExplainExpression(bin.Left, sources);
        var right = ExplainExpression(bin.Right, sources);

        return op switch
        {
            "add" or "+" => $"({left}) + ({right})",
            "sub" or "-" => $"({left}) - ({right})",
            "mul" or "*" => $"({left}) * ({right})",
            "div" or "/" => $"({left}) / ({right})",
            "gt" or ">" => $"({left}) ist größer als ({right})",
            "gte" or ">=" => $"({left}) ist größer oder gleich ({right})",
            "lt" or "<" => $"({left}) ist kleiner als ({right})",
            "lte" or "<=" => $"({left}) ist kleiner oder gleich ({right})",
            "eq" or "==" => $"({left}) ist gleich ({right})",
            "neq" or "!=" => $"({left}) ist ungleich ({right})",
            "and" => $"({left}) UND ({right})",
            "or" => $"({left}) ODER ({right})",
            _ => $"{bin.Operator}({left}, {right})"
        };
    }

    /// <summary>
    /// Rewrites the accepted input shapes into one canonical wrapper {dslSpec:{...}}. The wrapper
    /// holds engineVersion, outputType, nullHandling, forceRecompute, persistValuesToDatabase and
    /// expression, plus debugOutputs and session when given. camelCase keys win over snake_case,
    /// defaults fill any gaps, and properties not named here are dropped. A non-object spec, or one
    /// without expression, throws ArgumentException, which create_dsl_indicator reports as
    /// DSL_SCHEMA_ERROR.
    /// </summary>
    private static string NormalizeDslConfigJson(JsonElement inputRoot)
    {
        var root = inputRoot;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // A dslSpec or dsl_spec wrapper is opened only one level deep; any other root is
            // treated as the spec itself.
            if (root.TryGetProperty("dslSpec", out var wrapped))
            {
                root = wrapped;
            }
            else if (root.TryGetProperty("dsl_spec", out var wrapped2))
            {
                root = wrapped2;
            }
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("DSL Spec muss ein JSON Object sein.");
        }

        if (!root.TryGetProperty("expression", out var expr))
        {
            throw new ArgumentException("DSL Spec benötigt property 'expression'.");
        }

        var cfg = new Dictionary<string, object?>();

        // Support both camelCase and snake_case
        var engine = ReadString(root, "engineVersion") ?? ReadString(root, "engine_version") ?? "1";
        cfg["engineVersion"] = engine;

        // ReadString ignores non-string values, so an engineVersion written as the number 1 falls
        // through to the default '1', and an outputType given as a number becomes 'Decimal'.
        var outputType = ReadString(root, "outputType") ?? ReadString(root, "output_type") ?? "Decimal";
        cfg["outputType"] = outputType;

        var nullHandling = ReadString(root, "nullHandling") ?? ReadString(root, "null_handling") ?? "PropagateNulls";
        cfg["nullHandling"] = nullHandling;

        cfg["forceRecompute"] = ReadBool(root, "forceRecompute") ?? ReadBool(root, "force_recompute") ?? false;
        // persistValuesToDatabase defaults to true, so a spec that omits it is stored with
        // persistence switched on; forceRecompute defaults to false.
        cfg["persistValuesToDatabase"] = ReadBool(root, "persistValuesToDatabase") ?? ReadBool(root, "persist_values_to_database") ?? true;

        // Inject expression raw.
        cfg["expression"] = expr;

        // debugOutputs (named debug series, as lint_dsl_json advises) are kept raw as well.
        if (root.TryGetProperty("debugOutputs", out var debugOutputs)) cfg["debugOutputs"] = debugOutputs;

        // Allow session override (both support shapes)
        if (root.TryGetProperty("session", out var sessionEl) && sessionEl.ValueKind == JsonValueKind.Object)
        {
            // Three spellings are accepted for each bound, and only non-blank strings are kept, so
            // a session object without usable keys still writes an empty session entry.
            var sessionOpen = ReadString(sessionEl, "open") ?? ReadString(sessionEl, "sessionOpen") ?? ReadString(sessionEl, "session_open");
            var sessionClose = ReadString(sessionEl, "close") ?? ReadString(sessionEl, "sessionClose") ?? ReadString(sessionEl, "session_close");

            var session = new Dictionary<string, object?>();
            if (!string.IsNullOrWhiteSpace(sessionOpen)) session["open"] = sessionOpen;
            if (!string.IsNullOrWhiteSpace(sessionClose)) session["close"] = sessionClose;

            cfg["session"] = session;
        }

        var wrapper = new Dictionary<string, object?>
        {
            ["dslSpec"] = cfg
        };

        // Serializing the dictionary writes the JsonElement values, expression and debugOutputs,
        // as their JSON, so the expression tree reaches SYSAFEN_DslSpec unchanged inside the
        // canonical wrapper.
        return JsonSerializer.Serialize(wrapper);
    }

    /// <summary>
    /// Returns the property's string only when obj is an object and the property exists with a
    /// string value; every other case gives null, which callers use to fall through to the next
    /// spelling or to the default.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!obj.TryGetProperty(name, out var v))
        {
            return null;
        }

        if (v.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return v.GetString();
    }

    /// <summary>
    /// Only JSON true and false count; a string like 'true' or a number like 1 gives null, so the
    /// caller's default applies.
    /// </summary>
    private static bool? ReadBool(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!obj.TryGetProperty(name, out var v))
        {
            return null;
        }

        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        return null;
    }

    /// <summary>
    /// Validates dates, bitmask and times, then nests the schedule inside a UniversalTrigger. The
    /// weekday settings are serialized to their own JSON string, stored under mainTriggerJson of
    /// the outer config, and the outer config is serialized again and saved as
    /// SYSAFEN_UniversalTrigger. With use_floating, the same inner JSON is also stored as
    /// baseTriggerJson together with the retry settings. All checks run before the single database
    /// call, so a rejected request writes nothing.
    /// </summary>
    [McpServerTool(Name = "create_weekday_trigger")]
    [Description(@"Erstellt einen UniversalTrigger mit WeekDay-Untertrigger.
Für wiederkehrende Entries an bestimmten Wochentagen zu bestimmten Zeiten.

WICHTIG:
WeekdayTrigger erzeugt nur Zeitpunkte und matched immer; er prüft nie Indikatorwerte.
Für nur wenn ... musst du zusätzlich create_condition_trigger erstellen.

BEISPIEL: Jeden Wochentag (Mo-Fr) um 10:15 von Juli 2022 bis Juli 2023:
- weekday_bitmask: 62 (Mo-Fr)
- times_of_day: '10:15' oder '10:15,14:30' für mehrere Zeiten
- from_date: '2022-07-01'
- to_date: '2023-07-01'

WEEKDAY BITMASK Berechnung:
- Sonntag = 1, Montag = 2, Dienstag = 4, Mittwoch = 8
- Donnerstag = 16, Freitag = 32, Samstag = 64
- Mo-Fr = 2+4+8+16+32 = 62
- Alle Tage = 127
- Nur Montag = 2
- Mo+Mi+Fr = 2+8+32 = 42")]
    public async Task<string> CreateWeekdayTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers, z.B. 'Täglich 10:15'")] string name,
        [Description("Startdatum im Format 'YYYY-MM-DD'")] string from_date,
        [Description("Enddatum im Format 'YYYY-MM-DD'")] string to_date,
        [Description("Wochentag-Bitmask: Mo-Fr=62, Alle=127, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64, So=1")] int weekday_bitmask,
        [Description("Entry-Zeit(en) als String, z.B. '10:15' oder '9:35,14:30' für mehrere")] string times_of_day,
        [Description("FireType: IMMER 3 (CAN) verwenden! Nur ändern wenn User es explizit verlangt. 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating: IMMER false! Nur true wenn User Floating explizit verlangt")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest: IMMER false! Nur true wenn User Closest explizit verlangt")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms für Closest-Logik (Default: 0)")] int allowed_time_span_ms = 0)
    {
        // DateTime.TryParse follows the current culture and accepts more than YYYY-MM-DD. The
        // parsed values serve only the order check, and the caller's strings are what get stored.
        if (!DateTime.TryParse(from_date, out var from))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "from_date muss im Format 'YYYY-MM-DD' sein.", new { from_date });
        }

        if (!DateTime.TryParse(to_date, out var to))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "to_date muss im Format 'YYYY-MM-DD' sein.", new { to_date });
        }

        // Equal dates pass, so a range of a single day is allowed.
        if (to < from)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "to_date muss nach from_date liegen.", new { from_date, to_date });
        }

        // The seven weekday bits add up to 127; 0 would select no day, and larger values would set
        // bits beyond the seven days.
        if (weekday_bitmask < 1 || weekday_bitmask > 127)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "weekday_bitmask muss zwischen 1 und 127 liegen.", new { weekday_bitmask });
        }

        if (string.IsNullOrWhiteSpace(times_of_day))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "times_of_day darf nicht leer sein.");
        }

        // Example: '9:35, 14:30' becomes ['9:35','14:30']. Each entry is trimmed but otherwise
        // kept as typed, so '9:35' is stored without a leading zero. A trailing comma leaves an
        // empty entry, which fails the time parse below.
        var timesList = times_of_day.Split(',').Select(t => t.Trim()).ToList();
        foreach (var timeStr in timesList)
        {
            if (!TimeOnly.TryParse(timeStr, out _))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitformat '{timeStr}'. Verwende 'HH:mm' (z.B. '10:15').", new { invalid_time = timeStr });
            }
        }

        // The inner JSON keeps fromDate and toDate as the caller's strings, weekdays as the
        // bitmask number, and times as the trimmed strings.
        var weekdayTriggerJson = JsonSerializer.Serialize(new
        {
            fromDate = from_date,
            toDate = to_date,
            weekdays = weekday_bitmask,
            times = timesList
        });

        // Every UniversalTrigger written by this class carries fireType, useClosest, useFloating,
        // allowedTimeSpanMs, mainTriggerType and mainTriggerJson. TryParseUniversal needs fireType
        // as a number and the last two as strings.
        var triggerConfig = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "SYSAFEN_WeekDayTrigger",
            ["mainTriggerJson"] = weekdayTriggerJson
        };

        // The floating parameters are checked and stored only when use_floating is true; otherwise
        // they are just echoed in the response.
        if (use_floating)
        {
            // The retry interval must be positive; the default of 60000 passes.
            if (floating_attempt_interval_ms <= 0)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { floating_attempt_interval_ms });
            }

            // Zero or negative limits count as not set, and a duration of 20 minutes becomes
            // 1,200,000 ms. At least one limit has to remain; when both are given, both keys are
            // written.
            var maxAttempts = floating_max_attempts <= 0 ? (int?)null : floating_max_attempts;
            var maxDurationMs = floating_max_duration_minutes <= 0 ? (int?)null : (floating_max_duration_minutes * 60000);

            if (maxAttempts == null && maxDurationMs == null)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { floating_max_duration_minutes, floating_max_attempts });
            }

            // These keys are added only in the floating branch, so a non-floating trigger carries
            // no base trigger or retry keys.
            triggerConfig["baseTriggerType"] = "SYSAFEN_WeekDayTrigger";
            triggerConfig["baseTriggerJson"] = weekdayTriggerJson;
            triggerConfig["attemptIntervalMs"] = floating_attempt_interval_ms;

            if (maxAttempts != null)
            {
                triggerConfig["maxAttempts"] = maxAttempts.Value;
            }

            if (maxDurationMs != null)
            {
                triggerConfig["maxDurationMs"] = maxDurationMs.Value;
            }
        }

        var triggerJson = JsonSerializer.Serialize(triggerConfig);
        // The trigger is attached to indicator_id; no lookup happens here, so an unknown id is
        // left to the database service.
        var createdId = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        // Example: bitmask 42 is rendered as 'Mo, Mi, Fr', 62 as 'Mo-Fr' and 127 as 'Täglich'.
        var weekdayText = DecodeWeekdayBitmask(weekday_bitmask);
        // fire_type is not range-checked here; values other than 1, 2 or 3 are stored as given and
        // shown as '?'.
        var fireTypeText = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id: createdId,
            name: name,
            data: new
            {
                id = createdId,
                indicator_id = indicator_id,
                trigger_type = "SYSAFEN_UniversalTrigger",
                main_trigger_type = "SYSAFEN_WeekDayTrigger",
                fire_type = fire_type,
                fire_type_text = fireTypeText,
                from_date = from_date,
                to_date = to_date,
                weekday_bitmask = weekday_bitmask,
                weekdays = weekdayText,
                times_of_day = timesList.ToArray(),
                use_floating = use_floating,
                floating_max_duration_minutes = floating_max_duration_minutes,
                floating_max_attempts = floating_max_attempts,
                floating_attempt_interval_ms = floating_attempt_interval_ms,
                use_closest = use_closest,
                allowed_time_span_ms = allowed_time_span_ms,
                main_trigger_json = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            next_actions: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Same construction as create_weekday_trigger but without a weekday filter. The inner
    /// SYSAFEN_DateRangeTrigger JSON holds only fromDate, toDate and times, so, per the tool
    /// description, every day of the range is scheduled.
    /// </summary>
    [McpServerTool(Name = "create_date_range_trigger")]
    [Description(@"Erstellt einen UniversalTrigger mit DateRange-Untertrigger.
Für Entries an JEDEM Tag in einem Datumsbereich zu bestimmten Zeiten.

BEISPIEL: Jeden Tag vom 01.07.2022 bis 01.01.2023 um 9:35:
- from_date: '2022-07-01'
- to_date: '2023-01-01'
- times_of_day: '9:35'")]
    public async Task<string> CreateDateRangeTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Startdatum 'YYYY-MM-DD'")] string from_date,
        [Description("Enddatum 'YYYY-MM-DD'")] string to_date,
        [Description("Entry-Zeit(en), z.B. '10:15' oder '9:35,14:30'")] string times_of_day,
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms")] int allowed_time_span_ms = 0)
    {
        // Both dates are parsed in one condition, and a single message covers either failure, with
        // both inputs echoed in the details.
        if (!DateTime.TryParse(from_date, out var from) || !DateTime.TryParse(to_date, out var to))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Datum muss im Format 'YYYY-MM-DD' sein.", new { from_date, to_date });
        }

        // Same checks as create_weekday_trigger: an ordered range and times 'HH:mm'.
        if (to < from)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "to_date muss nach from_date liegen.", new { from_date, to_date });
        }

        // There is no separate blank check here; a whitespace-only times_of_day splits into one
        // empty entry, which fails the parse below.
        var timesList = times_of_day.Split(',').Select(t => t.Trim()).ToList();
        // FirstOrDefault returns null only when every entry parses, because the split entries
        // themselves are never null.
        var invalidTime = timesList.FirstOrDefault(t => !TimeOnly.TryParse(t, out _));
        if (invalidTime != null)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitformat '{invalidTime}'. Verwende 'HH:mm' (z.B. '10:15').", new { invalid_time = invalidTime });
        }

        var dateRangeJson = JsonSerializer.Serialize(new
        {
            fromDate = from_date,
            toDate = to_date,
            times = timesList
        });

        var triggerConfig = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "SYSAFEN_DateRangeTrigger",
            ["mainTriggerJson"] = dateRangeJson
        };

        // Floating handling matches create_weekday_trigger, with SYSAFEN_DateRangeTrigger as the
        // base type.
        if (use_floating)
        {
            if (floating_attempt_interval_ms <= 0)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { floating_attempt_interval_ms });
            }

            var maxAttempts = floating_max_attempts <= 0 ? (int?)null : floating_max_attempts;
            var maxDurationMs = floating_max_duration_minutes <= 0 ? (int?)null : (floating_max_duration_minutes * 60000);

            if (maxAttempts == null && maxDurationMs == null)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { floating_max_duration_minutes, floating_max_attempts });
            }

            triggerConfig["baseTriggerType"] = "SYSAFEN_DateRangeTrigger";
            triggerConfig["baseTriggerJson"] = dateRangeJson;
            triggerConfig["attemptIntervalMs"] = floating_attempt_interval_ms;

            if (maxAttempts != null)
            {
                triggerConfig["maxAttempts"] = maxAttempts.Value;
            }

            if (maxDurationMs != null)
            {
                triggerConfig["maxDurationMs"] = maxDurationMs.Value;
            }
        }

        var triggerJson = JsonSerializer.Serialize(triggerConfig);
        var createdId = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        var fireTypeText = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id: createdId,
            name: name,
            data: new
            {
                id = createdId,
                indicator_id = indicator_id,
                trigger_type = "SYSAFEN_UniversalTrigger",
                main_trigger_type = "SYSAFEN_DateRangeTrigger",
                fire_type = fire_type,
                fire_type_text = fireTypeText,
                from_date = from_date,
                to_date = to_date,
                times_of_day = timesList.ToArray(),
                use_floating = use_floating,
                floating_max_duration_minutes = floating_max_duration_minutes,
                floating_max_attempts = floating_max_attempts,
                floating_attempt_interval_ms = floating_attempt_interval_ms,
                use_closest = use_closest,
                allowed_time_span_ms = allowed_time_span_ms,
                main_trigger_json = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            next_actions: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Wraps an explicit list of timestamps in a UniversalTrigger with main type SYSAFEN_Trigger.
    /// The list is validated entry by entry with DateTime.TryParse and stored as the trimmed
    /// strings. Floating works as in the other schedule tools.
    /// </summary>
    [McpServerTool(Name = "create_simple_trigger")]
    [Description(@"Erstellt einen UniversalTrigger mit einfachem Trigger für spezifische Zeitpunkte.
Für Entries zu ganz bestimmten Datum+Zeit Kombinationen.

BEISPIEL: Entry am 15.07.2022 um 10:00:
- timestamps: '2022-07-15 10:00'
- Mehrere: '2022-07-15 10:00,2022-07-16 10:00,2022-07-17 14:30'")]
    public async Task<string> CreateSimpleTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Konkrete Zeitpunkte als kommaseparierte Liste, Format 'YYYY-MM-DD HH:mm'")] string timestamps,
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms")] int allowed_time_span_ms = 0)
    {
        // There is no blank check: an empty string becomes a single empty entry and fails the
        // parse, so at least one parsable timestamp is required.
        var timestampList = timestamps.Split(',').Select(t => t.Trim()).ToList();
        foreach (var ts in timestampList)
        {
            // Parsing follows the current culture and also accepts a date without a time; such an
            // entry stays in the stored list exactly as typed.
            if (!DateTime.TryParse(ts, out _))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitstempel-Format '{ts}'. Verwende 'YYYY-MM-DD HH:mm'.", new { invalid_timestamp = ts });
            }
        }

        var simpleTriggerJson = JsonSerializer.Serialize(new
        {
            timestamps = timestampList
        });

        var triggerConfig = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "SYSAFEN_Trigger",
            ["mainTriggerJson"] = simpleTriggerJson
        };

        if (use_floating)
        {
            if (floating_attempt_interval_ms <= 0)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { floating_attempt_interval_ms });
            }

            var maxAttempts = floating_max_attempts <= 0 ? (int?)null : floating_max_attempts;
            var maxDurationMs = floating_max_duration_minutes <= 0 ? (int?)null : (floating_max_duration_minutes * 60000);

            if (maxAttempts == null && maxDurationMs == null)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { floating_max_duration_minutes, floating_max_attempts });
            }

            triggerConfig["baseTriggerType"] = "SYSAFEN_Trigger";
            triggerConfig["baseTriggerJson"] = simpleTriggerJson;
            triggerConfig["attemptIntervalMs"] = floating_attempt_interval_ms;

            if (maxAttempts != null)
            {
                triggerConfig["maxAttempts"] = maxAttempts.Value;
            }

            if (maxDurationMs != null)
            {
                triggerConfig["maxDurationMs"] = maxDurationMs.Value;
            }
        }

        var triggerJson = JsonSerializer.Serialize(triggerConfig);
        var createdId = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        var fireTypeText = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id: createdId,
            name: name,
            data: new
            {
                id = createdId,
                indicator_id = indicator_id,
                trigger_type = "SYSAFEN_UniversalTrigger",
                main_trigger_type = "SYSAFEN_Trigger",
                fire_type = fire_type,
                fire_type_text = fireTypeText,
                timestamps = timestampList.ToArray(),
                use_floating = use_floating,
                floating_max_duration_minutes = floating_max_duration_minutes,
                floating_max_attempts = floating_max_attempts,
                floating_attempt_interval_ms = floating_attempt_interval_ms,
                use_closest = use_closest,
                allowed_time_span_ms = allowed_time_span_ms,
                main_trigger_json = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            next_actions: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Builds a three-level configuration. The caller's inner trigger type and JSON go into an
    /// interval config with intervalMs and maxHits. That config is serialized into mainTriggerJson
    /// of a SYSAFEN_IntervalTrigger entry, and the whole is saved as a SYSAFEN_UniversalTrigger.
    /// Floating and closest are always off, and allowedTimeSpanMs is 0.
    /// </summary>
    [McpServerTool(Name = "create_interval_trigger")]
    [Description(@"Erstellt einen UniversalTrigger mit Interval-Untertrigger.

Semantik:
- Interval gilt seit letztem AKZEPTIERTEN TRUE-Hit (global).
- MaxHits gilt pro Tag.

Parameter:
- interval_minutes: Mindestabstand zwischen TRUE-Hits.
- max_hits_per_day: 0 = unendlich.
- inner_trigger_type: Trigger-Typ, der als Basis verwendet wird (z.B. 'SYSAFEN_WeekDayTrigger', 'SYSAFEN_DependentTrigger', ...).
- inner_trigger_json: JSON-Konfiguration für den inneren Trigger (als String oder JSON Objekt).")]
    public async Task<string> CreateIntervalTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Mindestabstand zwischen TRUE-Hits in Minuten (z.B. 3)")] int interval_minutes,
        [Description("Maximale TRUE-Hits pro Tag (0 = unendlich)")] int max_hits_per_day = 0,
        [Description("Innerer Trigger-Typ (z.B. 'SYSAFEN_WeekDayTrigger', 'SYSAFEN_DependentTrigger', 'SYSAFEN_Trigger')")] string inner_trigger_type = "SYSAFEN_WeekDayTrigger",
        [Description("Innerer Trigger JSON (String oder JSON Objekt).")] string inner_trigger_json = "{}",
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3)
    {
        if (interval_minutes <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "interval_minutes muss > 0 sein.", new { interval_minutes });
        }

        if (max_hits_per_day < 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "max_hits_per_day muss >= 0 sein.", new { max_hits_per_day });
        }

        if (string.IsNullOrWhiteSpace(inner_trigger_type))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "inner_trigger_type darf nicht leer sein.");
        }

        // A blank inner JSON becomes '{}'; any other text is stored verbatim as a string and is
        // not parsed here.
        if (string.IsNullOrWhiteSpace(inner_trigger_json))
        {
            inner_trigger_json = "{}";
        }

        // Example: interval_minutes 3 gives 180000 ms. max_hits_per_day 0 leaves maxHits null,
        // which is written as JSON null and, per the tool description, means no daily cap.
        var intervalMs = interval_minutes * 60000;
        int? maxHits = null;
        if (max_hits_per_day > 0) maxHits = max_hits_per_day;

        var intervalConfig = new
        {
            intervalMs = intervalMs,
            maxHits = maxHits,
            mainTriggerType = inner_trigger_type,
            mainTriggerJson = inner_trigger_json
        };

        // Because mainTriggerJson holds already serialized text, the saved JSON contains the
        // interval config as an escaped string, which in turn contains the inner trigger JSON as a
        // string.
        var triggerConfig = new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType = "SYSAFEN_IntervalTrigger",
            mainTriggerJson = JsonSerializer.Serialize(intervalConfig)
        };

        var triggerJson = JsonSerializer.Serialize(triggerConfig);
        var createdId = await _db.CreateTriggerAsync(indicator_id, name, "SYSAFEN_UniversalTrigger", triggerJson);

        var fireTypeText = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id: createdId,
            name: name,
            data: new
            {
                id = createdId,
                indicator_id,
                trigger_type = "SYSAFEN_UniversalTrigger",
                main_trigger_type = "SYSAFEN_IntervalTrigger",
                fire_type,
                fire_type_text = fireTypeText,
                interval_minutes,
                interval_ms = intervalMs,
                max_hits_per_day,
                inner_trigger_type,
                inner_trigger_json,
                main_trigger_json = triggerJson
            },
            warnings: new[]
            {
                "IntervalTrigger throttles TRUE hits globally and enforces per-day max hits."
            },
            next_actions: new[]
            {
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Derives a minute-by-minute schedule from the owning strategy. It loads the indicator, then
    /// its strategy, and reads backtestStartDate and backtestEndDate from the strategy's config
    /// JSON. It combines those dates with the session times and stores a DateTimeRange schedule
    /// stepping 60000 ms on Monday to Friday. That schedule is wrapped in an IntervalTrigger inside
    /// a UniversalTrigger. Each lookup or parse failure returns its own error before anything is
    /// written.
    /// </summary>
    [McpServerTool(Name = "create_every_minute_when_true_trigger")]
    [Description(@"Erstellt einen UniversalTrigger, der jede Minute im Backtest-Zeitraum prüft (FromTo über BacktestStart/End, intervalMs=60000) – gedacht für Formulierungen wie:
- 'immer wenn Indikatoren true sagen'
- 'sobald alle Bedingungen stimmen'
- 'whenever indicators are true'

Semantik:
- Baseline Schedule: SYSAFEN_DateTimeRangeTrigger von BacktestStartDate 09:30 bis BacktestEndDate 16:00, intervalMs=60000.
- Dieser Trigger ist ein reiner Timing-Host (Condition/Target werden serverseitig so gesetzt, dass er bei nicht-null Werten matcht).
- Optionaler Interval-Wrapper: wenn min_gap_minutes>0 ODER max_hits_per_day>0, wird SYSAFEN_IntervalTrigger verwendet (Trade-basiert via GroupOpened).

Defaults:
- min_gap_minutes=0: kein Gap (wenn max_hits_per_day>0 wird intern ein minimaler Gap von 1ms verwendet, um den Wrapper zu aktivieren ohne praktisch zu drosseln).
- max_hits_per_day=0: unendlich.

WICHTIG:
- Dieser Trigger ersetzt NICHT die Conditions. Conditions müssen als separate Condition-Trigger (fireType=MUST) auf den Bedingungs-Indikatoren existieren.")]
    public async Task<string> CreateEveryMinuteWhenTrueTrigger(
        [Description("ID des Indikators (Host), auf den der UniversalTrigger gelegt wird")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Min. Abstand zwischen tatsächlichen Trades (Minuten). 0 = kein Gap.")] int min_gap_minutes = 0,
        [Description("Maximale Trades pro Tag. 0 = unendlich. Pro Timestamp zählt genau 1.")] int max_hits_per_day = 0,
        [Description("Session Start (HH:mm). Default 09:30.")] string session_start = "09:30",
        [Description("Session End (HH:mm). Default 16:00.")] string session_end = "16:00",
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN. Für Schedule i.d.R. CAN (3).")] int fire_type = 3
    )
    {
        // An id of 0 or below is rejected before any database lookup.
        if (indicator_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "indicator_id muss > 0 sein.", new { indicator_id });
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "name darf nicht leer sein.");
        }

        if (min_gap_minutes < 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "min_gap_minutes muss >= 0 sein.", new { min_gap_minutes });
        }

        if (max_hits_per_day < 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "max_hits_per_day muss >= 0 sein.", new { max_hits_per_day });
        }

        // TimeOnly.TryParse accepts forms like '9:30' or '09:30:00'. The parsed times build the
        // range, while the response echoes the strings as given.
        if (!TimeOnly.TryParse(session_start, out var startTime))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "session_start muss HH:mm sein.", new { session_start });
        }

        if (!TimeOnly.TryParse(session_end, out var endTime))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "session_end muss HH:mm sein.", new { session_end });
        }

        // The indicator is loaded only for its StrategyId; the trigger itself is attached to
        // indicator_id further down.
        var indicator = await _db.GetIndicatorDetailAsync(indicator_id);
        if (indicator == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", "Indikator nicht gefunden.", new { indicator_id });
        }

        var strategy = await _db.GetStrategyByIdAsync(indicator.StrategyId);
        if (strategy == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", "Strategie nicht gefunden.", new { strategyId = indicator.StrategyId });
        }

        if (string.IsNullOrWhiteSpace(strategy.ConfigJson))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Strategie hat keine config_json mit backtestStartDate/backtestEndDate.", new { strategyId = strategy.Id });
        }

        // Each date stays null unless its property exists, holds a non-blank string and parses as
        // a date, so an absent or numeric value ends in the combined validation error below rather
        // than a parse error.
        DateOnly? backtestStart = null;
        DateOnly? backtestEnd = null;

        try
        {
            using var doc = JsonDocument.Parse(strategy.ConfigJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("backtestStartDate", out var startEl) && startEl.ValueKind == JsonValueKind.String)
            {
                var s = startEl.GetString();
                if (!string.IsNullOrWhiteSpace(s) && DateOnly.TryParse(s, out var d))
                {
                    backtestStart = d;
                }
            }

            if (root.TryGetProperty("backtestEndDate", out var endEl) && endEl.ValueKind == JsonValueKind.String)
            {
                var s = endEl.GetString();
                if (!string.IsNullOrWhiteSpace(s) && DateOnly.TryParse(s, out var d))
                {
                    backtestEnd = d;
                }
            }
        }
        catch (Exception ex)
        {
            // Only config text that is not valid JSON lands here; a valid document that lacks the
            // dates is handled by the null check that follows.
            return SYSAFEN_ToolResult.Error("JSON_PARSE_ERROR", "Strategie config_json ist ungültig.", new { error = ex.Message });
        }

        if (backtestStart == null || backtestEnd == null)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Strategie config_json benötigt backtestStartDate und backtestEndDate (YYYY-MM-DD).", new { strategyId = strategy.Id, backtestStart, backtestEnd });
        }

        // Example: a start date D with session_start '09:30' gives D at 09:30:00, and an end date
        // E with session_end '16:00' gives E at 16:00:00; both are written with seconds in the
        // range JSON.
        var startDt = backtestStart.Value.ToDateTime(startTime);
        var endDt = backtestEnd.Value.ToDateTime(endTime);

        // This can fail even with ordered dates, e.g. when start and end fall on the same day and
        // session_end is earlier than session_start.
        if (endDt < startDt)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Backtest-Ende liegt vor Backtest-Start (mit Session-Zeiten).", new { start = startDt, end = endDt });
        }

        // Per the tool description, comparisonKind and referenceValue are set so this schedule
        // host matches whenever a value is present. weekDays 62 uses the bit layout of
        // create_weekday_trigger, Monday to Friday.
        var dateTimeRange = new
        {
            fromDateTime = startDt.ToString("yyyy-MM-ddTHH:mm:ss"),
            toDateTime = endDt.ToString("yyyy-MM-ddTHH:mm:ss"),
            comparisonKind = "GreaterEqualThan",
            referenceValue = -1000000000000000000m,
            intervalMs = 60000, // exactly 1 minute
            weekDays = 62 // Mon-Fri
        };

        // Always wrap into IntervalTrigger (throttle by gap and/or MaxHits).
        var intervalMs = min_gap_minutes > 0 ? (min_gap_minutes * 60000) : 1; // 1ms effectively disables gap, but satisfies runtime requirement of IntervalTrigger
        // A value of 0 leaves maxHits null, meaning no daily cap, while 3 caps hits at three per
        // day. For the gap, min_gap_minutes 5 gives intervalMs 300000.
        int? maxHits = max_hits_per_day > 0 ? max_hits_per_day : (int?)null;

        var mainTriggerType = "SYSAFEN_IntervalTrigger";

        // Again two levels of serialized JSON: the DateTimeRange JSON is a string inside the
        // interval config, which is itself a string inside the universal config.
        var mainConfig = new
        {
            intervalMs = intervalMs,
            maxHits = maxHits,
            mainTriggerType = "SYSAFEN_DateTimeRangeTrigger",
            mainTriggerJson = JsonSerializer.Serialize(dateTimeRange)
        };

        var triggerConfig = new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType = mainTriggerType,
            mainTriggerJson = JsonSerializer.Serialize(mainConfig)
        };

        var triggerJson = JsonSerializer.Serialize(triggerConfig);
        var createdId = await _db.CreateTriggerAsync(indicator_id, name, "SYSAFEN_UniversalTrigger", triggerJson);

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id: createdId,
            name: name,
            data: new
            {
                id = createdId,
                indicator_id,
                trigger_type = "SYSAFEN_UniversalTrigger",
                main_trigger_type = mainTriggerType,
                fire_type,
                from = backtestStart.Value.ToString("yyyy-MM-dd"),
                to = backtestEnd.Value.ToString("yyyy-MM-dd"),
                session_start,
                session_end,
                min_gap_minutes,
                max_hits_per_day,
                main_trigger_json = triggerJson
            },
            warnings: new[]
            {
                "This tool creates a schedule host only. Add condition triggers (fireType=MUST) separately for your indicators."
            },
            next_actions: new[]
            {
                "create_condition_trigger",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Creates the value check between two indicators. The trigger is stored on indicator_id, and
    /// dependent_indicator_id names the indicator whose timestamps, and by default whose value, are
    /// used for the comparison. With compare_to_value the target becomes a constant, optionally
    /// converted from percent, while the dependent indicator stays the timestamp source.
    /// validate_strategy_semantics later reads dependentIndicatorId, compareTo and value back from
    /// the main JSON.
    /// </summary>
    [McpServerTool(Name = "create_condition_trigger")]
    [Description(@"Erstellt einen Bedingungs-Trigger der zwei Indikatoren vergleicht.

⚠️ KERNREGEL: Trigger auf den Vergleichs-Indikator setzen!
Der Condition-Trigger generiert seine Timestamps aus dem dependent_indicator.


ZWECK:
- Das ist der VALUE-CHECK. Er entscheidet, ob ein Entry am jeweiligen Zeitpunkt erlaubt ist.

WICHTIGSTE REGEL:
- Zeitplan-Trigger (z.B. Weekday/DateRange) erzeugen nur ZEITPUNKTE und prüfen KEINE Werte.
  Wenn du  nur wenn ...  willst, brauchst du IMMER einen Condition Trigger.
- Lege immer den Dependent Indicator fest, auch wenn es der eigene ist, und du dann gegen einen wert testen willst, aktiviere compare_to_value=true

WIE ES FUNKTIONIERT:
- dependent_indicator_id = Timestamp-Quelle (Schedule/Host). Von dort kommen die Zeitpunkte, an denen geprüft wird.
- indicator_id = der Indikator, dessen Wert geprüft wird (die Bedingung liegt hier).

VERGLEICH:
- Standard: indicator_id wird mit dem WERT des dependent_indicator_id verglichen.
- Option: compare_to_value=true -> indicator_id wird gegen target_value (Konstante) verglichen.
  Trotzdem bleibt dependent_indicator_id die Timestamp-Quelle.

FIRE TYPE:
- 1 (MUST): Bedingung muss erfüllt sein, sonst kein Entry. (bei Condition IMMER MUST, da die bedingung immer eingehalten werden muss)


ERGEBNIS: Beide Indikatoren haben Trigger → System funktioniert!")]
    public async Task<string> CreateConditionTrigger(
        [Description("ID des Haupt-Indikators (auf den der Trigger gesetzt wird)")] long indicator_id,
        [Description("ID des Vergleichs-Indikators (mit dem verglichen wird)")] long dependent_indicator_id,
        [Description("Vergleichsbedingung: 'GreaterThan', 'LessThan', 'GreaterEqualThan', 'LessEqualThan', 'Equals'")] string condition,
        [Description("Name des Triggers")] string name = "Condition Trigger",
        [Description("FireType: 1=MUST (Pflicht), 2=NOT (darf nicht), 3=CAN (optional)")] int fire_type = 1,
        [Description("Wenn true: vergleicht den Haupt-Indikator gegen einen festen Wert (target_value). Timestamps kommen weiterhin vom dependent_indicator.")] bool compare_to_value = false,
        [Description("Nur wenn compare_to_value=true: Der feste Vergleichswert (Decimal).")] decimal? target_value = null,
        [Description("Optional: Einheit für target_value. Wenn 'percent' oder '%': target_value wird als Prozent interpretiert (X% => X/100).")] string? target_value_unit = null,
        [Description("Prüf-Intervall in ms (0 = alle Timestamps des abhängigen Indikators)")] int interval_ms = 0)
    {
        var validConditions = new[] { "GreaterThan", "LessThan", "GreaterEqualThan", "LessEqualThan", "Equals" };
        // Matching ignores case, but the condition is stored in the caller's spelling, so
        // 'greaterthan' is accepted and saved as given.
        if (!validConditions.Any(c => c.Equals(condition, StringComparison.OrdinalIgnoreCase)))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültige Condition '{condition}'.", new { provided = condition, valid = validConditions });
        }

        // Comparing an indicator with itself is only allowed against a constant, so equal ids
        // require compare_to_value.
        if (indicator_id == dependent_indicator_id && !compare_to_value)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "indicator_id und dependent_indicator_id dürfen nur dann gleich sein, wenn compare_to_value=true (Vergleich gegen festen Wert).",
                new { indicator_id, dependent_indicator_id, compare_to_value }
            );
        }

        if (compare_to_value && target_value == null)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "compare_to_value=true erfordert target_value (Decimal).",
                new { compare_to_value, target_value }
            );
        }

        // target_value is used only with compare_to_value; otherwise it is ignored, not stored,
        // and reported as null.
        decimal? normalizedTargetValue = null;
        if (compare_to_value && target_value != null)
        {
            // Example: target_value 0.5 with unit '%' becomes 0.005, while with no unit it stays
            // 0.5.
            normalizedTargetValue = NormalizePercentUnit(target_value.Value, target_value_unit);
        }

        var dependentTriggerConfig = new Dictionary<string, object>
        {
            ["condition"] = condition,
            ["intervalMs"] = interval_ms,
            ["dependentIndicatorId"] = dependent_indicator_id
        };

        if (compare_to_value)
        {
            // Compare against a fixed value: compareTo="value", value = unit-normalized target value.
            dependentTriggerConfig["compareTo"] = "value";
            // The null-forgiving access holds, because compare_to_value with a null target_value
            // was rejected above.
            dependentTriggerConfig["value"] = normalizedTargetValue!.Value;
        }

        var depTriggerJson = JsonSerializer.Serialize(dependentTriggerConfig);

        // The dependent id is written both in the inner config and on the outer universal config;
        // the semantics validator reads it from the inner one.
        var universalTriggerConfig = new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType = "SYSAFEN_DependentTrigger",
            mainTriggerJson = depTriggerJson,
            dependentIndicatorId = dependent_indicator_id  // Connection to timestamp source indicator
        };

        var triggerJson = JsonSerializer.Serialize(universalTriggerConfig);
        var createdId = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        var fireTypeText = fire_type switch { 1 => "MUST (Bedingung muss erfüllt sein)", 2 => "NOT (Bedingung darf nicht erfüllt sein)", 3 => "CAN (optional)", _ => "?" };
        var compareText = compare_to_value ? $"(Vergleich gegen festen Wert: {normalizedTargetValue!.Value})" : $"(Vergleich gegen Indikator {dependent_indicator_id})";

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id: createdId,
            name: name,
            data: new
            {
                id = createdId,
                indicator_id = indicator_id,
                trigger_type = "SYSAFEN_UniversalTrigger",
                main_trigger_type = "SYSAFEN_DependentTrigger",
                fire_type = fire_type,
                fire_type_text = fireTypeText,
                dependent_indicator_id = dependent_indicator_id,
                condition = condition,
                compare_to_value = compare_to_value,
                target_value = normalizedTargetValue,
                interval_ms = interval_ms,
                compare_text = compareText,
                main_trigger_json = triggerJson
            },
            warnings: new[]
            {
                "Condition trigger checks values; timestamps come from dependent_indicator_id. Ensure the dependent indicator has a schedule trigger."
            },
            next_actions: new[]
            {
                "create_weekday_trigger (on the timestamp host indicator, fire_type=3 / CAN)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            }
        );
    }

    /// <summary>
    /// Divides by 100 for '%', 'percent', 'percentage' or 'prozent', in any casing and with
    /// surrounding whitespace; any other or blank unit leaves the value unchanged. Example: 20 with
    /// 'Percent' gives 0.2, and 20 with 'bp' stays 20.
    /// </summary>
    private static decimal NormalizePercentUnit(decimal value, string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
        {
            return value;
        }

        var u = unit.Trim().ToLowerInvariant();
        if (u == "%" || u == "percent" || u == "percentage" || u == "prozent")
        {
            return value / 100m;
        }

        return value;
    }

    /// <summary>
    /// Passes only the given fields to the database service and reports false as NO_CHANGES, a code
    /// that covers both an unknown id and a call with nothing to change. The list of updated fields
    /// is built from the non-null arguments, not from what the database changed, and an empty name
    /// still counts as given.
    /// </summary>
    [McpServerTool(Name = "update_indicator")]
    [Description(@"Aktualisiert einen Indikator. Nur angegebene Felder werden geändert.

BEISPIEL: Name ändern
→ update_indicator(indicator_id: 15, name: 'Neuer Indikator Name')

BEISPIEL: Genauigkeit ändern
→ update_indicator(indicator_id: 15, accuracy_ms: 30000)")]
    public async Task<string> UpdateIndicator(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Genauigkeit in ms (optional)")] int? accuracy_ms = null)
    {
        var success = await _db.UpdateIndicatorAsync(indicator_id, name, accuracy_ms);

        if (!success)
        {
            return SYSAFEN_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (Indikator nicht gefunden oder keine Werte angegeben).", new { indicator_id });
        }

        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name}'");
        if (accuracy_ms.HasValue) changes.Add($"Genauigkeit: {accuracy_ms}ms");

        return SYSAFEN_ToolResult.Ok(
            "indicator",
            id: indicator_id,
            data: new
            {
                indicator_id = indicator_id,
                updated_fields = changes.ToArray()
            });
    }

    /// <summary>
    /// Maps the service's result directly: true is reported as deleted, false as NOT_FOUND. What
    /// happens to the indicator's triggers is decided by the database service.
    /// </summary>
    [McpServerTool(Name = "delete_indicator")]
    [Description(@"Löscht einen Indikator komplett. ACHTUNG: Alle Trigger dieses Indikators werden ebenfalls gelöscht!

BEISPIEL: Indikator entfernen
→ delete_indicator(indicator_id: 15)

HINWEIS: Eine Strategie braucht mindestens einen Indikator mit Trigger um zu funktionieren!")]
    public async Task<string> DeleteIndicator(
        [Description("ID des zu löschenden Indikators")] long indicator_id)
    {
        var success = await _db.DeleteIndicatorAsync(indicator_id);

        if (success)
        {
            return SYSAFEN_ToolResult.Ok("indicator", id: indicator_id, data: new { deleted = true, indicator_id });
        }
        else
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Indikator mit ID {indicator_id} wurde nicht gefunden.", new { indicator_id });
        }
    }

    /// <summary>
    /// trigger_json is handed to the service without parsing or shape checks here. A replacement
    /// needs the UniversalTrigger layout written by the create tools, otherwise the validators
    /// cannot classify it.
    /// </summary>
    [McpServerTool(Name = "update_trigger")]
    [Description(@"Aktualisiert einen Trigger. 

WICHTIG: Für komplexe Änderungen (z.B. Wochentage, Zeiten) ist es oft einfacher,
den alten Trigger zu löschen und einen neuen zu erstellen.

BEISPIEL: Trigger umbenennen
→ update_trigger(trigger_id: 30, name: 'Neuer Trigger Name')")]
    public async Task<string> UpdateTrigger(
        [Description("ID des Triggers")] long trigger_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Trigger-Konfiguration als JSON (optional, für Experten)")] string? trigger_json = null)
    {
        var success = await _db.UpdateTriggerAsync(trigger_id, name, trigger_json);

        if (!success)
        {
            return SYSAFEN_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (Trigger nicht gefunden oder keine Werte angegeben).", new { trigger_id });
        }

        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name}'");
        if (trigger_json != null) changes.Add($"Config: aktualisiert");

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id: trigger_id,
            data: new
            {
                trigger_id = trigger_id,
                updated_fields = changes.ToArray()
            });
    }

    [McpServerTool(Name = "delete_trigger")]
    [Description(@"Löscht einen einzelnen Trigger von einem Indikator.

BEISPIEL: Trigger entfernen
→ delete_trigger(trigger_id: 30)

HINWEIS: Jeder Indikator braucht mindestens einen Trigger um Timestamps zu generieren!
Wenn du den letzten Trigger löschst, funktioniert der Indikator nicht mehr.")]
    public async Task<string> DeleteTrigger(
        [Description("ID des zu löschenden Triggers")] long trigger_id)
    {
        var success = await _db.DeleteTriggerAsync(trigger_id);

        if (success)
        {
            return SYSAFEN_ToolResult.Ok("trigger", id: trigger_id, data: new { deleted = true, trigger_id });
        }
        else
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Trigger mit ID {trigger_id} wurde nicht gefunden.", new { trigger_id });
        }
    }

    /// <summary>
    /// Loads the strategy's indicators, then the triggers of each indicator one after another. Each
    /// trigger is returned with its raw JSON and, when that text is a JSON object, the parsed
    /// object as well. Unparsable or non-object trigger JSON yields null in trigger_json while
    /// trigger_json_raw still carries the text, so one bad record does not break the listing.
    /// </summary>
    [McpServerTool(Name = "list_indicators_and_triggers")]
    [Description("Zeigt alle Indikatoren und deren Trigger für eine Strategie.")]
    public async Task<string> ListIndicatorsAndTriggers(
        [Description("ID der Strategie")] long strategy_id)
    {
        var indicators = await _db.ListIndicatorsAsync(strategy_id);

        // An empty strategy returns the same shape with an empty array instead of an error.
        if (indicators.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok(
                "indicator_trigger_list",
                data: new
                {
                    strategyId = strategy_id,
                    indicators = Array.Empty<object>()
                });
        }

        var indicatorPayload = new List<object>();

        foreach (var indicator in indicators)
        {
            var triggers = await _db.ListTriggersAsync(indicator.Id);
            var triggerPayload = new List<object>();

            foreach (var trigger in triggers)
            {
                object? triggerJsonObject = null;
                if (!string.IsNullOrWhiteSpace(trigger.TriggerJson))
                {
                    try
                    {
                        // Deserializing to JsonElement gives an element that owns its data, so it
                        // can be placed in the payload without keeping a document alive.
                        var parsed = JsonSerializer.Deserialize<JsonElement>(trigger.TriggerJson);
                        triggerJsonObject = parsed.ValueKind == JsonValueKind.Object ? parsed : null;
                    }
                    catch
                    {
                        triggerJsonObject = null;
                    }
                }

                triggerPayload.Add(new
                {
                    id = trigger.Id,
                    name = trigger.TriggerName,
                    type = trigger.TriggerType,
                    trigger_json_raw = trigger.TriggerJson,
                    trigger_json = triggerJsonObject
                });
            }

            indicatorPayload.Add(new
            {
                id = indicator.Id,
                name = indicator.Name,
                type = indicator.Type,
                indicator_type = indicator.IndicatorType,
                accuracy_ms = indicator.AccuracyMs,
                triggers = triggerPayload.ToArray()
            });
        }

        return SYSAFEN_ToolResult.Ok(
            "indicator_trigger_list",
            data: new
            {
                strategyId = strategy_id,
                indicators = indicatorPayload.ToArray()
            });
    }

    /// <summary>
    /// Counts indicators, triggers, time triggers and condition triggers, and derives missing codes
    /// from them. ok is true only when every indicator has a trigger and at least one time trigger
    /// exists; condition triggers appear in the stats but never make the result fail. Triggers are
    /// classified by their stored type first; for UniversalTriggers the mainTriggerType decides,
    /// looking one level into IntervalTrigger wrappers.
    /// </summary>
    [McpServerTool(Name = "validate_strategy_readiness")]
    [Description(@"Prüft, ob eine Strategie lauffähig ist (objektiv, serverseitig).

Wird verwendet, um zu verhindern, dass die AI zu früh stoppt oder Dinge erfindet.

Checks:
- Mindestens 1 Indikator vorhanden
- Jeder Indikator hat mindestens 1 Trigger
- Mindestens 1 Zeitplan-Trigger existiert (Weekday/DateRange/Simple; auch als UniversalTrigger mainTriggerType)

Rückgabe ist JSON: { ok, missing:[], stats:{...}, details:{...} }")]
    public async Task<string> ValidateStrategyReadiness(
        [Description("ID der Strategie")] long strategy_id)
    {
        var missing = new List<string>();

        var indicators = await _db.ListIndicatorsAsync(strategy_id);
        // With no indicators the method returns at once, with NO_INDICATORS as the only missing
        // code and zeroed stats.
        if (indicators.Count == 0)
        {
            missing.Add("NO_INDICATORS");
            return JsonSerializer.Serialize(new
            {
                ok = false,
                missing,
                stats = new { strategy_id, indicators = 0, triggers = 0, timeTriggers = 0, conditionTriggers = 0 },
                details = new { indicatorsWithoutTriggers = Array.Empty<long>() }
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        var indicatorsWithoutTriggers = new List<long>();

        var triggerCount = 0;
        var timeTriggerCount = 0;
        var conditionTriggerCount = 0;

        foreach (var ind in indicators)
        {
            // Triggers are loaded per indicator in sequence, one query per indicator after the
            // list query.
            var triggers = await _db.ListTriggersAsync(ind.Id);
            if (triggers.Count == 0)
            {
                indicatorsWithoutTriggers.Add(ind.Id);
            }

            foreach (var t in triggers)
            {
                triggerCount++;
                // A null TriggerType becomes empty, which matches no category, so such a trigger
                // counts only towards the total.
                var tt = t.TriggerType ?? string.Empty;

                if (IsTimeTrigger(tt))
                {
                    timeTriggerCount++;
                }
                else if (string.Equals(tt, "SYSAFEN_UniversalTrigger", StringComparison.OrdinalIgnoreCase))
                {
                    // TryGetUniversalMainType returns null for empty or malformed JSON; such a
                    // trigger then counts in the total but in neither category.
                    var main = TryGetUniversalMainType(t.TriggerJson);
                    if (!string.IsNullOrWhiteSpace(main) && IsTimeTrigger(main))
                    {
                        timeTriggerCount++;
                    }
                    else if (string.Equals(main, "SYSAFEN_DependentTrigger", StringComparison.OrdinalIgnoreCase))
                    {
                        conditionTriggerCount++;
                        // Optional: validate fireType lives inside triggerJson
                        _ = TryGetFireType(t.TriggerJson);
                    }
                    else if (string.Equals(main, "SYSAFEN_IntervalTrigger", StringComparison.OrdinalIgnoreCase))
                    {
                        // IntervalTrigger wraps another trigger (typically a Schedule trigger like WeekDayTrigger).
                        // Count it as a time-based trigger if the inner type is a schedule trigger.
                        var inner = DalvaRia.Triggers.SYSAFEN_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(t.TriggerJson);
                        // The inner type comes from SYSAFEN_UniversalTriggerInspector; a blank
                        // result, or any type other than a schedule or DependentTrigger, leaves
                        // the interval trigger out of both categories.
                        if (!string.IsNullOrWhiteSpace(inner) && IsTimeTrigger(inner))
                        {
                            timeTriggerCount++;
                        }
                        else if (string.Equals(inner, "SYSAFEN_DependentTrigger", StringComparison.OrdinalIgnoreCase))
                        {
                            conditionTriggerCount++;
                        }
                    }
                }
            }
        }

        if (indicatorsWithoutTriggers.Count > 0)
        {
            missing.Add("INDICATORS_WITHOUT_TRIGGERS");
        }

        // Example: one indicator that has only a condition trigger gives missing
        // ['NO_TIME_TRIGGER'] and ok false.
        if (timeTriggerCount <= 0)
        {
            missing.Add("NO_TIME_TRIGGER");
        }

        return JsonSerializer.Serialize(new
        {
            ok = missing.Count == 0,
            missing,
            stats = new
            {
                strategy_id,
                indicators = indicators.Count,
                triggers = triggerCount,
                timeTriggers = timeTriggerCount,
                conditionTriggers = conditionTriggerCount
            },
            details = new
            {
                indicatorsWithoutTriggers
            }
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Collects violations in two passes. First it loads every leg group and its legs, flagging
    /// empty groups and Leg-to-Leg legs without a depend leg. Then it loads all triggers per
    /// indicator into a map and checks the fire types of schedule and condition triggers. Each
    /// condition trigger also needs a positive dependentIndicatorId whose indicator is in this
    /// strategy and has a schedule trigger, plus a consistent compareTo/value pair. ok is true only
    /// when no violation was recorded.
    /// </summary>
    [McpServerTool(Name = "validate_strategy_semantics")]
    [Description(@"Enterprise Semantik-Validator für Strategien.

Prüft u.a.:
- Zeitplan-Trigger (Weekday/DateRange/Simple) sollten fireType=CAN (3) sein.
- Condition-Trigger (DependentTrigger) sollten fireType=MUST (1) sein.
- Jeder Condition-Trigger muss eine gültige Timestamp-Quelle (dependentIndicatorId) haben, und diese muss einen Zeitplan-Trigger besitzen.
- Jede LegGroup sollte mindestens 1 Leg besitzen.

Rückgabe ist JSON: { ok, violations:[], stats:{...} }")]
    public async Task<string> ValidateStrategySemantics(
        [Description("ID der Strategie")] long strategy_id)
    {
        var violations = new List<object>();

        var legGroups = await _db.ListLegGroupsAsync(strategy_id);

        int legsTotal = 0;

        foreach (var g in legGroups)
        {
            var legs = await _db.ListLegsAsync(g.Id);
            legsTotal += legs.Count;
            if (legs.Count == 0)
            {
                violations.Add(new
                {
                    code = "LEGGROUP_EMPTY",
                    message = "LegGroup hat keine Legs.",
                    legGroupId = g.Id,
                    legGroupName = g.Name
                });
            }

            // Enterprise: Leg-to-Leg criteria MUST reference a depend leg (otherwise multi-leg strategies cannot be built).
            // We keep this validation lenient: only enforce when criterion name strongly implies Leg-to-Leg.
            foreach (var leg in legs)
            {
                try
                {
                    // Leg-to-Leg is recognized only by the criterion name containing 'Leg to Leg'
                    // or 'Leg-to-Leg', ignoring case; an exception while checking a leg is
                    // swallowed and that leg is skipped.
                    var crit = leg.CriterionName ?? string.Empty;
                    var isLegToLeg = crit.Contains("Leg to Leg", StringComparison.OrdinalIgnoreCase)
                                     || crit.Contains("Leg-to-Leg", StringComparison.OrdinalIgnoreCase);

                    if (isLegToLeg)
                    {
                        if (leg.DependLegId == null)
                        {
                            violations.Add(new
                            {
                                code = "LEG_LEG_TO_LEG_MISSING_DEPEND_LEG",
                                message = "Leg verwendet ein Leg-to-Leg Kriterium, aber depend_leg_id ist NULL. Für Spreads/Iron Condor muss ein Referenz-Leg gesetzt sein.",
                                legGroupId = g.Id,
                                legGroupName = g.Name,
                                legId = leg.Id,
                                legName = leg.CriterionName
                            });
                        }
                    }
                }
                catch
                {
                    // Ignore
                }
            }
        }

        var indicators = await _db.ListIndicatorsAsync(strategy_id);

        // Gather all triggers for all indicators
        var triggersByIndicator = new Dictionary<long, List<TriggerInfo>>();
        // The map is filled completely before any trigger is checked, because a condition
        // trigger's dependent indicator may appear later in the indicator list.
        foreach (var ind in indicators)
        {
            var triggers = await _db.ListTriggersAsync(ind.Id);
            triggersByIndicator[ind.Id] = triggers;
        }

        int scheduleCount = 0;
        int conditionCount = 0;

        foreach (var kvp in triggersByIndicator)
        {
            var indicatorId = kvp.Key;
            foreach (var t in kvp.Value)
            {
                // Triggers whose JSON lacks a numeric fireType or string mainTriggerType and
                // mainTriggerJson are skipped entirely, so they add to no count and raise no
                // violation.
                if (!TryParseUniversal(t.TriggerJson, out var parsed))
                {
                    continue;
                }

                // MainType is already unwrapped from an IntervalTrigger whose JSON names an inner
                // type. An interval around a weekday trigger therefore counts as a schedule, one
                // around a DependentTrigger counts as a condition, and both are judged by the
                // outer fireType.
                var isSchedule = IsScheduleMain(parsed.MainType);
                var isCondition = parsed.MainType == "SYSAFEN_DependentTrigger";

                if (isSchedule) scheduleCount++;
                if (isCondition) conditionCount++;

                if (isSchedule && parsed.FireType != 3)
                {
                    violations.Add(new
                    {
                        code = "SCHEDULE_TRIGGER_NOT_CAN",
                        message = "Zeitplan-Trigger sollte fireType=CAN (3) sein.",
                        indicatorId,
                        triggerId = t.Id,
                        fireType = parsed.FireType,
                        mainTriggerType = parsed.MainType
                    });
                }

                if (isCondition && parsed.FireType != 1)
                {
                    violations.Add(new
                    {
                        code = "CONDITION_TRIGGER_NOT_MUST",
                        message = "Condition-Trigger sollte fireType=MUST (1) sein.",
                        indicatorId,
                        triggerId = t.Id,
                        fireType = parsed.FireType,
                        mainTriggerType = parsed.MainType
                    });
                }

                if (isCondition)
                {
                    // dependentIndicatorId is read from the main JSON, not from the outer
                    // universal config.
                    if (!TryParseDependentIndicatorId(parsed.MainJson, out var depId))
                    {
                        violations.Add(new
                        {
                            code = "CONDITION_TRIGGER_MISSING_DEPENDENT",
                            message = "Condition-Trigger hat keine gültige dependentIndicatorId (Timestamp-Quelle).",
                            indicatorId,
                            triggerId = t.Id
                        });
                    }
                    else
                    {
                        // Check that the dependent indicator has a schedule trigger (so timestamps are deterministic)
                        if (!IndicatorHasScheduleTrigger(depId, triggersByIndicator))
                        {
                            // An id belonging to another strategy is not in the map and is
                            // reported here as well.
                            violations.Add(new
                            {
                                code = "DEPENDENT_HAS_NO_SCHEDULE_TRIGGER",
                                message = "dependentIndicatorId hat keinen Zeitplan-Trigger. Condition-Trigger kann dann keine stabilen Timestamps beziehen.",
                                indicatorId,
                                triggerId = t.Id,
                                dependentIndicatorId = depId
                            });
                        }

                        // If this is compare-to-value mode, additionally validate internal config
                        try
                        {
                            // A compare-to-value trigger must carry a numeric value, and a numeric
                            // value without compareTo 'value' is flagged too;
                            // create_condition_trigger always writes compareTo and value together
                            // or not at all.
                            var el = JsonSerializer.Deserialize<JsonElement>(parsed.MainJson);
                            if (el.ValueKind == JsonValueKind.Object)
                            {
                                var hasCompareTo = el.TryGetProperty("compareTo", out var ct) && ct.ValueKind == JsonValueKind.String;
                                var compareToValue = hasCompareTo && string.Equals(ct.GetString(), "value", StringComparison.OrdinalIgnoreCase);

                                // A value written as a string, such as '0.5' in quotes, is not
                                // numeric and counts as absent.
                                var hasValue = el.TryGetProperty("value", out var vv) && vv.ValueKind == JsonValueKind.Number;
                                if (compareToValue && !hasValue)
                                {
                                    violations.Add(new
                                    {
                                        code = "CONDITION_TRIGGER_COMPARE_TO_VALUE_MISSING_VALUE",
                                        message = "Condition-Trigger hat compareTo='value', aber keinen numerischen 'value'.",
                                        indicatorId,
                                        triggerId = t.Id,
                                        dependentIndicatorId = depId
                                    });
                                }
                                if (!compareToValue && hasValue)
                                {
                                    violations.Add(new
                                    {
                                        code = "CONDITION_TRIGGER_HAS_VALUE_BUT_NOT_COMPARE_TO_VALUE",
                                        message = "Condition-Trigger hat 'value' gesetzt, aber compareTo!='value'. Vermutlich sollte compare_to_value=true verwendet werden.",
                                        indicatorId,
                                        triggerId = t.Id,
                                        dependentIndicatorId = depId
                                    });
                                }
                            }
                        }
                        catch
                        {
                            // Ignore inner parse issues
                        }
                    }
                }
            }
        }

        var okFlag = violations.Count == 0;

        return JsonSerializer.Serialize(new
        {
            ok = okFlag,
            violations,
            stats = new
            {
                strategy_id,
                legGroups = legGroups.Count,
                legsTotal,
                indicators = indicators.Count,
                scheduleTriggers = scheduleCount,
                conditionTriggers = conditionCount
            }
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Extracts fireType, mainTriggerType and mainTriggerJson from a UniversalTrigger JSON,
    /// requiring one number and two strings; any other shape, or malformed text, gives false. For a
    /// SYSAFEN_IntervalTrigger whose JSON names an inner type and inner JSON as strings, the inner
    /// pair replaces the main pair and the outer fireType is kept. If the interval JSON cannot be
    /// parsed, the exception makes the whole call return false.
    /// </summary>
    private static bool TryParseUniversal(string triggerJson, out (int FireType, string MainType, string MainJson) parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(triggerJson))
        {
            return false;
        }

        try
        {
            var el = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (el.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!el.TryGetProperty("fireType", out var ft) || ft.ValueKind != JsonValueKind.Number)
            {
                return false;
            }

            if (!el.TryGetProperty("mainTriggerType", out var mt) || mt.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            if (!el.TryGetProperty("mainTriggerJson", out var mj) || mj.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            // GetInt32 throws for a fractional or out-of-range fireType, and the catch turns that
            // into false.
            parsed = (ft.GetInt32(), mt.GetString() ?? "", mj.GetString() ?? "{}");
            // An interval trigger counts as the trigger it wraps (schedule or condition), as in validate_strategy_readiness.
            var inner = parsed.MainType == "SYSAFEN_IntervalTrigger" ? JsonSerializer.Deserialize<JsonElement>(parsed.MainJson) : default;
            if (inner.ValueKind == JsonValueKind.Object && inner.TryGetProperty("mainTriggerType", out var it) && it.ValueKind == JsonValueKind.String
                && inner.TryGetProperty("mainTriggerJson", out var ij) && ij.ValueKind == JsonValueKind.String)
            {
                parsed = (parsed.FireType, it.GetString() ?? "", ij.GetString() ?? "{}");
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Succeeds only for a JSON object with a numeric dependentIndicatorId above 0. A fractional
    /// number makes GetInt64 throw and yields false, and 0 or a negative id also gives false.
    /// </summary>
    private static bool TryParseDependentIndicatorId(string mainTriggerJson, out long dependentIndicatorId)
    {
        dependentIndicatorId = 0;
        try
        {
            var el = JsonSerializer.Deserialize<JsonElement>(mainTriggerJson);
            if (el.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!el.TryGetProperty("dependentIndicatorId", out var dep) || dep.ValueKind != JsonValueKind.Number)
            {
                return false;
            }

            dependentIndicatorId = dep.GetInt64();
            return dependentIndicatorId > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tests the seven bits from Sunday (1) to Saturday (64) and lists German day abbreviations in
    /// that order. All seven give 'Täglich', exactly Monday to Friday give 'Mo-Fr', and anything
    /// else is a comma list, e.g. 65 gives 'So, Sa'. A mask of 0 yields an empty string.
    /// </summary>
    private static string DecodeWeekdayBitmask(int bitmask)
    {
        var days = new List<string>();
        if ((bitmask & 1) != 0) days.Add("So");
        if ((bitmask & 2) != 0) days.Add("Mo");
        if ((bitmask & 4) != 0) days.Add("Di");
        if ((bitmask & 8) != 0) days.Add("Mi");
        if ((bitmask & 16) != 0) days.Add("Do");
        if ((bitmask & 32) != 0) days.Add("Fr");
        if ((bitmask & 64) != 0) days.Add("Sa");

        if (days.Count == 7)
            return "Täglich";
        if (days.Count == 5 && !days.Contains("So") && !days.Contains("Sa"))
            return "Mo-Fr";

        return string.Join(", ", days);
    }

    /// <summary>
    /// The four schedule-style types, compared ignoring case. SYSAFEN_IntervalTrigger is not among
    /// them, so callers look inside an interval wrapper themselves, as validate_strategy_readiness
    /// does.
    /// </summary>
    internal static bool IsTimeTrigger(string triggerType)
    {
        return string.Equals(triggerType, "SYSAFEN_WeekDayTrigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(triggerType, "SYSAFEN_DateRangeTrigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(triggerType, "SYSAFEN_Trigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(triggerType, "SYSAFEN_DateTimeRangeTrigger", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns mainTriggerType as a string. Blank input, malformed JSON, a non-object root, an
    /// absent property or a non-string value all give null. IntervalTriggers are not unwrapped.
    /// </summary>
    internal static string? TryGetUniversalMainType(string triggerJson)
    {
        if (string.IsNullOrWhiteSpace(triggerJson))
        {
            return null;
        }

        try
        {
            var el = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (el.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!el.TryGetProperty("mainTriggerType", out var mt))
            {
                return null;
            }

            return mt.ValueKind == JsonValueKind.String ? mt.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to 1 on every failure path: blank text, malformed JSON, a non-object, an absent
    /// fireType or a non-numeric one. A fractional fireType makes GetInt32 throw and also yields 1.
    /// </summary>
    internal static int TryGetFireType(string triggerJson)
    {
        if (string.IsNullOrWhiteSpace(triggerJson))
        {
            return 1;
        }

        try
        {
            var el = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (el.ValueKind != JsonValueKind.Object)
            {
                return 1;
            }

            if (!el.TryGetProperty("fireType", out var ft))
            {
                return 1;
            }

            return ft.ValueKind == JsonValueKind.Number ? ft.GetInt32() : 1;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// The same four types as IsTimeTrigger plus SYSAFEN_IntervalTrigger. After TryParseUniversal
    /// has unwrapped intervals, that last entry matches only an interval whose JSON names no inner
    /// type, which is then treated as a schedule.
    /// </summary>
    internal static bool IsScheduleMain(string mainTriggerType)
    {
        if (string.IsNullOrWhiteSpace(mainTriggerType))
        {
            return false;
        }

        return string.Equals(mainTriggerType, "SYSAFEN_WeekDayTrigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mainTriggerType, "SYSAFEN_DateRangeTrigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mainTriggerType, "SYSAFEN_Trigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mainTriggerType, "SYSAFEN_DateTimeRangeTrigger", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mainTriggerType, "SYSAFEN_IntervalTrigger", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks the indicator up in the map built by validate_strategy_semantics, and an id not in the
    /// map counts as having no schedule trigger. One trigger that parses and whose unwrapped main
    /// type is a schedule type is enough; fire types play no part here.
    /// </summary>
    private static bool IndicatorHasScheduleTrigger(long indicatorId, Dictionary<long, List<TriggerInfo>> triggersByIndicator)
    {
        if (!triggersByIndicator.TryGetValue(indicatorId, out var triggers))
        {
            return false;
        }

        foreach (var t in triggers)
        {
            if (TryParseUniversal(t.TriggerJson, out var parsed))
            {
                if (IsScheduleMain(parsed.MainType))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
