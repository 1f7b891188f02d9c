/*
 * Runs the apply_strategy_spec pipeline without a database, showing what the server would
 * canonicalize and repair. The spec text is parsed, rewritten by two canonicalization passes and
 * validated, then auto-repaired for at most two rounds. After every rewrite the JSON is parsed
 * again, so each stage works on a freshly parsed spec. The change lists, the final validation
 * state and, on request, the intermediate JSON are returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

[McpServerToolType]
public sealed class SYSAFEN_SpecDebugTools
{
    private readonly SYSAFEN_StrategySpecParser _parser;
    private readonly SYSAFEN_StrategySpecPreflightValidator _validator;

    public SYSAFEN_SpecDebugTools(SYSAFEN_StrategySpecParser parser, SYSAFEN_StrategySpecPreflightValidator validator)
    {
        // Both collaborators are required, and a null one fails construction with
        // ArgumentNullException.
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
    }

    [McpServerTool(Name = "dry_run_apply_strategy_spec"), Description(
        "Dry-Run für apply_strategy_spec (ohne DB). Ideal um zu debuggen, warum der Server Canonicalization/AutoRepair macht.\r\n\r\n" +
        "Eingabe:\r\n" +
        "- spec_json: Spec JSON als String (kein Tool-Envelope), z.B. { \"version\":\"1\", ... }\r\n" +
        "- include_specs: Wenn true, liefert canonical_spec_json und repaired_spec_json (kann groß sein)." )]
    public string DryRunApplyStrategySpec(
        [Description("Spec JSON String (V1).")] string spec_json,
        [Description("Wenn true, return enthält canonical_spec_json / repaired_spec_json. Default: false.")] bool include_specs = false)
    {
        // 1) Parse
        if (!_parser.TryParseV1(spec_json, out var spec, out var errorCode, out var errorMsg, out var details))
        {
            // Uses a generic code and message when the parser reports failure without filling them
            // in.
            return SYSAFEN_ToolResult.Error(errorCode ?? "SPEC_PARSE_ERROR", errorMsg ?? "Spec parse failed.", details);
        }

        // 2) Canonicalize
        var canonicalActions = new List<string>();
        var repairedActions = new List<string>();

        var specToUse = spec!;
        // rootJson follows the raw text of the current spec, and each pass reads and updates it,
        // so the schedule-host pass sees the output of the gate pass.
        var rootJson = specToUse.RootRaw.GetRawText();

        string? canonicalJson = null;
        if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(rootJson, out var gateJson, out var gateActions))
        {
            canonicalActions.AddRange(gateActions);
            // If a rewrite no longer parses, the dry run ends with SPEC_CANONICALIZE_FAILED and no
            // details instead of falling back to the earlier spec.
            if (!_parser.TryParseV1(gateJson, out var gateSpec, out errorCode, out errorMsg, out details))
                return SYSAFEN_ToolResult.Error("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (gate).", null);
            specToUse = gateSpec!;
            rootJson = specToUse.RootRaw.GetRawText();
        }

        if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(rootJson, out var hostJson, out var hostActions))
        {
            canonicalActions.AddRange(hostActions);
            if (!_parser.TryParseV1(hostJson, out var hostSpec, out errorCode, out errorMsg, out details))
                return SYSAFEN_ToolResult.Error("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (schedule host).", null);
            specToUse = hostSpec!;
            rootJson = specToUse.RootRaw.GetRawText();
        }

        // Captured after both passes, so when neither pass changed anything this is simply the
        // input's raw text.
        if (include_specs)
            canonicalJson = rootJson;

        // 3) Validate
        var validation = _validator.Validate(specToUse);

        // 4) AutoRepair
        string? repairedJson = null;
        if (!validation.IsOk)
        {
            // Stops at the first of these: validation passes, no fix suggestion applies, two
            // attempts are done, or the repaired text fails to parse. In that last case the
            // previous spec and its validation result stay in effect.
            for (var attempt = 1; attempt <= 2 && !validation.IsOk; attempt++)
            {
                if (!SYSAFEN_StrategySpecAutoRepair.TryApplyFixSuggestions(specToUse, validation, out var repaired, out var actions))
                    break;

                // Actions are recorded before the re-parse, so they are kept even when the break
                // below follows.
                repairedActions.AddRange(actions);
                if (!_parser.TryParseV1(repaired, out var repairedSpec, out _, out _, out _))
                    break;

                specToUse = repairedSpec!;
                repairedJson = repaired;
                // Each round validates again, so the returned error fields describe the latest
                // spec, not the first one.
                validation = _validator.Validate(specToUse);
            }
        }

        // Result payload
        var payload = new
        {
            validation_ok = validation.IsOk,
            error_code = validation.ErrorCode,
            error_message = validation.ErrorMessage,
            error_details = validation.ErrorDetails,
            warnings = validation.Warnings,
            warnings_detail = validation.WarningObjects,
            canonicalization_changes = canonicalActions.Distinct().ToArray(),
            autorepair_changes = repairedActions.Distinct().ToArray(),
            canonical_spec_json = include_specs ? canonicalJson : null,
            repaired_spec_json = include_specs ? (repairedJson ?? rootJson) : null
        };

        // Distinct drops action strings repeated across passes and attempts, and
        // repaired_spec_json falls back to the canonical JSON when no repair was accepted.
        return SYSAFEN_ToolResult.Ok("dry_run_apply_strategy_spec_result", data: payload);
    }
}
