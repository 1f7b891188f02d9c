/*
 * Applies a strategy spec. The spec is first rewritten and validated: two canonicalizer passes, a
 * reparse, the preflight validator and up to two auto-repair rounds. The strategy is then created
 * or updated, and its current leg groups, legs, indicators, triggers and stored spec keys are
 * loaded. Leg groups, legs, indicators and triggers are written in that order, and deletions run
 * last. Stored spec keys let a rerun find the same rows and update them. The result is either a
 * JSON document with ids by key and counts per kind, or the first error envelope met.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Services;
using DalvaRia.Specs.Validation;
using DalvaRia.Tools;

namespace DalvaRia.Specs;

/// <summary>The server-trusted context of apply_strategy_spec.</summary>
public sealed class SYSAFEN_ApplyContext
{
    public string? RequestId { get; init; }
    public string? StrategyApplyIntent { get; init; }

    /// <summary>When > 0, the apply is bound to this strategy.</summary>
    public long EnforcedStrategyId { get; init; }

    /// <summary>Null for an empty or unreadable context.</summary>
    public static SYSAFEN_ApplyContext? TryParse(string? json)
    {
        // A blank text, a non-object root or a parse error all give null.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var item = new SYSAFEN_SpecItem(doc.RootElement, -1);
            // enforced_strategy_id may be a number or a numeric string; when it is missing or
            // unreadable it is 0, meaning unbound; the cast truncates, e.g. 12.9 gives 12.
            return new SYSAFEN_ApplyContext
            {
                RequestId = item.Str("request_id"),
                StrategyApplyIntent = item.Str("strategy_apply_intent"),
                EnforcedStrategyId = (long)(item.Dec("enforced_strategy_id") ?? 0)
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Writes a spec v1 through SYSAFEN_DatabaseService, idempotent over its keys. Legs, indicators and
/// triggers are built by the same tools a client calls (create_leg, create_*_indicator,
/// create_*_trigger), so they are stored exactly as those tools store them.
/// </summary>
public sealed class SYSAFEN_StrategySpecApplyService
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    /// <summary>
    /// Also the keys of the per-kind dictionaries in ApplyRun.
    /// </summary>
    private static readonly string[] Kinds = { "leg_groups", "legs", "indicators", "triggers" };

    private readonly SYSAFEN_DatabaseService _db;
    private readonly SYSAFEN_StrategySpecParser _parser;
    private readonly SYSAFEN_StrategySpecPreflightValidator _validator;

    public SYSAFEN_StrategySpecApplyService(SYSAFEN_DatabaseService db, SYSAFEN_StrategySpecParser parser, SYSAFEN_StrategySpecPreflightValidator validator)
    {
        _db = db;
        _parser = parser;
        _validator = validator;
    }

    /// <summary>
    /// The order matters. Prepare may replace spec, LoadExistingAsync needs the StrategyId set by
    /// ApplyStrategyAsync, legs look up group ids recorded by the leg groups, and triggers look up
    /// the indicators' ids.
    /// </summary>
    public async Task<string> ApplyAsync(SYSAFEN_StrategySpecV1 spec, SYSAFEN_ApplyContext? ctx)
    {
        var warnings = new List<string>();
        // warnings gathers canonicalizer actions, repair actions and, on success, the validator's
        // warnings.
        var error = Prepare(ref spec, warnings);
        if (error != null) return error;

        var run = new ApplyRun(_db, spec);
        var strategyError = await run.ApplyStrategyAsync(ctx?.EnforcedStrategyId ?? 0);
        if (strategyError != null) return strategyError;
        await run.LoadExistingAsync();
        await run.ApplyLegGroupsAsync();
        // ?? evaluates lazily, so a leg error stops indicators and triggers from running.
        var stepError = await run.ApplyLegsAsync() ?? await run.ApplyIndicatorsAsync() ?? await run.ApplyTriggersAsync();
        if (stepError != null) return stepError;
        // Runs only after every step succeeds, so everything matched or created in this run is
        // already in IdMap and is spared.
        await run.DeleteAsync();

        return JsonSerializer.Serialize(new
        {
            ok = true,
            strategy_id = run.StrategyId,
            apply_mode = spec.ApplyMode,
            id_map = run.IdMap,
            created = run.Created,
            updated = run.Updated,
            deleted = run.Deleted,
            warnings
        }, Indented);
    }

    /// <summary>
    /// The steps of dry_run_apply_strategy_spec: canonicalize (gate, then schedule host), validate,
    /// and up to two auto-repair rounds. Gives the error envelope when the spec stays invalid.
    /// </summary>
    private string? Prepare(ref SYSAFEN_StrategySpecV1 spec, List<string> actions)
    {
        // The canonicalizers work on JSON text, so the apply starts from the root's raw text.
        var json = spec.RootRaw.GetRawText();
        // The gate pass runs first, and the schedule-host pass reads its output.
        if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(json, out var gateJson, out var gateActions))
        {
            json = gateJson;
            actions.AddRange(gateActions);
        }
        if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(json, out var hostJson, out var hostActions))
        {
            json = hostJson;
            actions.AddRange(hostActions);
        }
        // Reparsed because the text may have changed; missing parser outs fall back to a
        // canonicalize error.
        if (!_parser.TryParseV1(json, out var parsed, out var code, out var message, out var details))
        {
            return SYSAFEN_ToolResult.Error(code ?? "SPEC_CANONICALIZE_FAILED", message ?? "Canonicalizer produced invalid spec.", details);
        }

        // spec is a ref parameter, so ApplyAsync continues with the rewritten spec.
        spec = parsed!;
        var validation = _validator.Validate(spec);
        // The loop stops when the spec is valid, after two rounds, when no fix applies or when the
        // repaired text fails to parse. Example: invalid, still invalid after round 1, valid after
        // round 2, so the apply goes on.
        for (var attempt = 1; attempt <= 2 && !validation.IsOk; attempt++)
        {
            if (!SYSAFEN_StrategySpecAutoRepair.TryApplyFixSuggestions(spec, validation, out var repaired, out var repairActions)
                || !_parser.TryParseV1(repaired, out var repairedSpec, out _, out _, out _))
            {
                break;
            }
            actions.AddRange(repairActions);
            spec = repairedSpec!;
            validation = _validator.Validate(spec);
        }

        if (!validation.IsOk)
        {
            // Reports the result of the last validation run.
            return SYSAFEN_ToolResult.Error(validation.ErrorCode!, validation.ErrorMessage ?? "Spec ist ungültig.", validation.ErrorDetails);
        }
        actions.AddRange(validation.Warnings);
        return null;
    }

    /// <summary>One apply: the strategy's ids by key and what changed.</summary>
    private sealed class ApplyRun
    {
        private readonly SYSAFEN_DatabaseService _db;
        private readonly SYSAFEN_StrategySpecV1 _spec;
        /// <summary>
        /// Keyed as kind + ":" + key, e.g. "legs:put_short"; it only holds ids of entities present
        /// in the strategy when loaded.
        /// </summary>
        private readonly Dictionary<string, long> _keyIds = new();
        /// <summary>
        /// Ids of each kind in the strategy before the apply; desired_state deletes those this run
        /// did not reach.
        /// </summary>
        private readonly Dictionary<string, HashSet<long>> _existing = Kinds.ToDictionary(k => k, _ => new HashSet<long>());
        /// <summary>
        /// Trigger id to indicator id, used to spot a trigger whose indicator changed.
        /// </summary>
        private readonly Dictionary<long, long> _triggerIndicator = new();
        /// <summary>
        /// Leg id to leg group id, used to spot a leg whose group changed.
        /// </summary>
        private readonly Dictionary<long, long> _legGroup = new();

        public ApplyRun(SYSAFEN_DatabaseService db, SYSAFEN_StrategySpecV1 spec)
        {
            _db = db;
            _spec = spec;
        }

        public long StrategyId { get; private set; }
        /// <summary>
        /// Per kind, spec key to id for everything applied in this run; later steps resolve
        /// group_key, depend_leg_key and indicator_key here.
        /// </summary>
        public Dictionary<string, Dictionary<string, long>> IdMap { get; } = new[] { "strategy" }.Concat(Kinds).ToDictionary(k => k, _ => new Dictionary<string, long>());
        public Dictionary<string, int> Created { get; } = new[] { "strategy" }.Concat(Kinds).ToDictionary(k => k, _ => 0);
        public Dictionary<string, int> Updated { get; } = new[] { "strategy" }.Concat(Kinds).ToDictionary(k => k, _ => 0);
        /// <summary>
        /// Has no strategy entry, as this apply never deletes the strategy.
        /// </summary>
        public Dictionary<string, int> Deleted { get; } = Kinds.ToDictionary(k => k, _ => 0);

        public async Task<string?> ApplyStrategyAsync(long enforcedStrategyId)
        {
            var strategy = _spec.Strategy;
            var key = strategy.Key!;
            // An enforced id takes precedence over the key lookup; 0 means a new strategy will be
            // created.
            StrategyId = enforcedStrategyId > 0 ? enforcedStrategyId : await _db.FindStrategyIdBySpecKeyAsync(key) ?? 0;
            var existing = StrategyId > 0 ? await _db.GetStrategyByIdAsync(StrategyId) : null;
            // A positive id with no strategy row gives NOT_FOUND before anything is written.
            if (StrategyId > 0 && existing == null)
            {
                return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {StrategyId} nicht gefunden.", new { strategy_id = StrategyId });
            }

            // The config keys the tools read: backtestStartDate/backtestEndDate, trade_fee, use_margin, record_timeseries.
            var config = (existing?.ConfigJson is { Length: > 0 } cfg ? JsonNode.Parse(cfg) as JsonObject : null)
                ?? new JsonObject { ["trade_fee"] = 1.5m, ["use_margin"] = false, ["record_timeseries"] = true };
            // An existing config is kept, and only fields the spec gives are overwritten; a new
            // strategy starts with trade_fee 1.5, use_margin false and record_timeseries true. The
            // two backtest dates are stored under camelCase names.
            if (strategy.Get("backtest_start_date") is { } start) config["backtestStartDate"] = JsonNode.Parse(start.GetRawText());
            if (strategy.Get("backtest_end_date") is { } end) config["backtestEndDate"] = JsonNode.Parse(end.GetRawText());
            foreach (var field in new[] { "trade_fee", "use_margin", "margin_value", "record_timeseries", "scale_contracts_based_on_current_capital", "capital_scaling_mode", "carry_forward_unused_entry_slot_budget", "require_exit" })
            {
                // The value is copied as JSON, so its kind is kept, e.g. "trade_fee": "2" stays a
                // string.
                if (strategy.Get(field) is { } value) config[field] = JsonNode.Parse(value.GetRawText());
            }

            var name = strategy.Str("name")!;
            // Example: " spx " becomes "SPX".
            var symbol = strategy.Str("symbol")!.Trim().ToUpperInvariant();
            if (existing == null)
            {
                StrategyId = await _db.CreateStrategyAsync(name, symbol, config.ToJsonString());
                Created["strategy"]++;
            }
            else if (await _db.UpdateStrategyAsync(StrategyId, name, symbol, config.ToJsonString()))
            {
                // Counted only when the update call reports true.
                Updated["strategy"]++;
            }
            // The key is written on every run, so a strategy reached through an enforced id also
            // gets it.
            await _db.SetSpecKeyAsync(StrategyId, "strategy", StrategyId, key);
            IdMap["strategy"][key] = StrategyId;
            return null;
        }

        /// <summary>The strategy's entities now, and the keys stored for them.</summary>
        public async Task LoadExistingAsync()
        {
            // Leg groups are walked with their legs, and indicators with their triggers, to fill
            // _existing and the parent maps.
            foreach (var group in await _db.ListLegGroupsAsync(StrategyId))
            {
                _existing["leg_groups"].Add(group.Id);
                foreach (var leg in await _db.ListLegsAsync(group.Id))
                {
                    _existing["legs"].Add(leg.Id);
                    _legGroup[leg.Id] = group.Id;
                }
            }
            foreach (var indicator in await _db.ListIndicatorsAsync(StrategyId))
            {
                _existing["indicators"].Add(indicator.Id);
                foreach (var trigger in await _db.ListTriggersAsync(indicator.Id))
                {
                    _existing["triggers"].Add(trigger.Id);
                    _triggerIndicator[trigger.Id] = indicator.Id;
                }
            }
            // Keys whose entity is gone are ignored, so a stale key leads to a new create.
            foreach (var (type, id, key) in await _db.ListSpecKeysAsync(StrategyId))
            {
                // Example: ("legs", 42, "put_short") becomes "legs:put_short" = 42 when 42 is a
                // current leg.
                if (_existing.TryGetValue(type, out var ids) && ids.Contains(id)) _keyIds[type + ":" + key] = id;
            }
        }

        /// <summary>
        /// Null means no current entity carries this key, so the caller creates one.
        /// </summary>
        private long? Existing(string kind, string key) => _keyIds.TryGetValue(kind + ":" + key, out var id) ? id : null;

        /// <summary>
        /// The spec key is stored only for new entities; existing ones were found through their
        /// stored key.
        /// </summary>
        private async Task Record(string kind, string key, long id, bool created, bool updated)
        {
            IdMap[kind][key] = id;
            if (created)
            {
                Created[kind]++;
                await _db.SetSpecKeyAsync(StrategyId, kind, id, key);
            }
            if (updated) Updated[kind]++;
        }

        public async Task ApplyLegGroupsAsync()
        {
            foreach (var group in _spec.LegGroups)
            {
                // early_exit_ms wins; otherwise early_exit_time is parsed, e.g. "15:45" gives
                // 56,700,000 ms, and an unreadable time gives null.
                var earlyExitMs = group.Int("early_exit_ms")
                    ?? (TimeOnly.TryParse(group.Str("early_exit_time"), CultureInfo.InvariantCulture, out var time) ? (int)time.ToTimeSpan().TotalMilliseconds : null);
                var id = Existing("leg_groups", group.Key!);
                var created = id == null;
                // Creates only when no existing group has the key; quantity and contracts_factor
                // default to 1.
                id ??= await _db.CreateLegGroupAsync(StrategyId, group.Str("name")!, group.Int("quantity") ?? 1, group.Int("contracts_factor") ?? 1,
                    group.Int("min_dte_days"), group.Int("max_dte_days"), group.Dec("stop_loss_pct"), group.Dec("take_profit_pct"),
                    group.Bool("stop_loss_use_high") ?? false, earlyExitMs, group.Dec("slippage"));
                // A new group gets its dsl_exit_json here, as the create call has none.
                var updated = (!created || group.Has("dsl_exit_json")) && await _db.UpdateLegGroupAsync(id.Value, group.Str("name"), group.Int("quantity"), group.Int("contracts_factor"),
                    group.Int("min_dte_days"), group.Int("max_dte_days"), group.Dec("stop_loss_pct"), group.Dec("take_profit_pct"),
                    group.Bool("stop_loss_use_high"), earlyExitMs, group.Dec("slippage"), JsonText(group, "dsl_exit_json"),
                    false, false, false, false, false, false, false, false);
                // A new group that was updated only for dsl_exit_json counts as created, not
                // updated.
                await Record("leg_groups", group.Key!, id.Value, created, updated && !created);
            }
        }

        /// <summary>Legs whose depend_leg_key is resolved go first; create_leg sets the signs.</summary>
        public async Task<string?> ApplyLegsAsync()
        {
            // A copy, so removing applied legs leaves the spec's list intact.
            var pending = _spec.Legs.ToList();
            while (pending.Count > 0)
            {
                // Picks the first pending leg that has no dependency or whose dependency was
                // applied in this run. Example: A depends on B and B on nothing, so B goes first
                // and A next. When no leg qualifies, as with a cycle or a key naming no leg of
                // this spec, the error is returned.
                var leg = pending.FirstOrDefault(l => l.Str("depend_leg_key") is not { } d || IdMap["legs"].ContainsKey(d));
                if (leg == null)
                {
                    return SYSAFEN_ToolResult.Error("SPEC_UNKNOWN_REFERENCE", "depend_leg_key bildet einen Zyklus.", new { legs = pending.Select(l => l.Key).ToArray() });
                }
                pending.Remove(leg);

                // The indexer cannot miss, because the leg was only picked when its dependency is
                // in IdMap.
                long? dependId = leg.Str("depend_leg_key") is { } dependKey ? IdMap["legs"][dependKey] : null;
                var groupId = IdMap["leg_groups"][leg.Str("group_key")!];
                // A fresh capture per leg, so Leg holds only this call's row.
                var capture = new CapturingDatabaseService(_db.UserSchemaConnectionString);
                var result = await new SYSAFEN_LegTools(capture).CreateLeg(groupId, leg.Str("execution_type")!, leg.Str("option_type")!,
                    SYSAFEN_LegCriterionNameCatalog.TryCanonicalize(leg.Str("criterion_name"))!, leg.Dec("criterion_value1") ?? 0, leg.Dec("criterion_value2") ?? 0,
                    leg.Bool("highest_in_range") ?? true, dependId, leg.Dec("stop_loss_pct"), leg.Dec("take_profit_pct"), leg.Bool("stop_loss_use_high") ?? false, leg.Dec("slippage"));
                // When the tool never reached CreateLegAsync, its result text is returned as is,
                // and later legs and steps do not run.
                if (capture.Leg is not { } built) return result;

                var id = Existing("legs", leg.Key!);
                // A leg stored under another group is deleted and created again in the new group.
                if (id != null && _legGroup.GetValueOrDefault(id.Value) != groupId)
                {
                    await _db.DeleteLegAsync(id.Value);
                    id = null;
                }
                var created = id == null;
                // Writes the values the tool built; dsl_exit_json comes from the spec, as a
                // string's content or as an object's raw text.
                id ??= await _db.CreateLegAsync(groupId, built.ExecutionType, built.OptionType, built.CriterionName, built.CriterionValue1, built.CriterionValue2,
                    built.HighestInRange, built.DependLegId, built.StopLossPct, built.TakeProfitPct, built.StopLossUseHigh, built.Slippage, JsonText(leg, "dsl_exit_json"));
                var updated = !created && await _db.UpdateLegAsync(id.Value, built.ExecutionType, built.OptionType, built.CriterionName, built.CriterionValue1, built.CriterionValue2,
                    built.HighestInRange, built.DependLegId, built.StopLossPct, built.TakeProfitPct, built.StopLossUseHigh, built.Slippage, JsonText(leg, "dsl_exit_json"),
                    built.DependLegId == null, false, false, false, false, false);
                await Record("legs", leg.Key!, id.Value, created, updated);
            }
            return null;
        }

        public async Task<string?> ApplyIndicatorsAsync()
        {
            foreach (var indicator in _spec.Indicators)
            {
                // A fresh capture per indicator, so Indicator holds only this call's row.
                var capture = new CapturingDatabaseService(_db.UserSchemaConnectionString);
                var tools = new SYSAFEN_TriggerTools(capture);
                var name = indicator.Str("name")!;
                // 60000 ms when the spec gives no accuracy.
                var accuracy = indicator.Int("accuracy_ms") ?? 60000;
                // Only kind "dsl" takes the DSL tool; any other kind, or none, makes a data
                // indicator.
                var result = indicator.Str("kind") == "dsl"
                    ? await tools.CreateDslIndicator(StrategyId, name, JsonText(indicator, "dsl_json")!, accuracy)
                    : await tools.CreateDataIndicator(StrategyId, name, indicator.Str("data_source")!, indicator.Str("ema_field"), indicator.Str("sma_field"), indicator.Int("event_typ_id"), accuracy);
                if (capture.Indicator is not { } built) return result;

                var id = Existing("indicators", indicator.Key!);
                var created = id == null;
                // The tool's accuracy is used, falling back to the spec's value.
                id ??= await _db.CreateIndicatorAsync(StrategyId, built.Name, built.Type, built.IndicatorType, built.AccuracyMs ?? accuracy, built.ConfigJson!);
                var updated = !created && await _db.UpdateIndicatorAsync(id.Value, built.Name, built.AccuracyMs, built.ConfigJson, built.Type, built.IndicatorType);
                await Record("indicators", indicator.Key!, id.Value, created, updated);
            }
            return null;
        }

        public async Task<string?> ApplyTriggersAsync()
        {
            var strategy = _spec.Strategy;
            foreach (var trigger in _spec.Triggers)
            {
                // The indicator must have been applied in this run, since IdMap only holds keys
                // recorded in this apply.
                var indicatorId = IdMap["indicators"][trigger.Str("indicator_key")!];
                var capture = new CapturingDatabaseService(_db.UserSchemaConnectionString);
                var tools = new SYSAFEN_TriggerTools(capture);
                // Falls back to the trigger's key.
                var name = trigger.Str("name") ?? trigger.Key!;
                // Accepts an array or a comma string and joins with commas, e.g. ["09:30","12:00"]
                // gives "09:30,12:00".
                var times = string.Join(",", trigger.List("times_of_day"));
                // Falls back to the strategy's backtest dates, then to an empty string.
                var from = trigger.Str("from_date") ?? strategy.Str("backtest_start_date") ?? "";
                var to = trigger.Str("to_date") ?? strategy.Str("backtest_end_date") ?? "";
                var useFloating = trigger.Bool("use_floating") ?? false;
                // Minutes given directly win; otherwise milliseconds are divided by 60000 as
                // integers, e.g. 90000 gives 1, and the default 60000 also gives 1.
                var floatingMinutes = trigger.Int("floating_max_duration_minutes") ?? (trigger.Int("floating_max_duration_ms") ?? 60000) / 60000;
                var floatingAttempts = trigger.Int("floating_max_attempts") ?? 0;
                var floatingInterval = trigger.Int("floating_attempt_interval_ms") ?? 60000;
                var useClosest = trigger.Bool("use_closest") ?? false;
                var allowedSpan = trigger.Int("allowed_time_span_ms") ?? 0;
                var fireType = trigger.Int("fire_type");

                // Arms are tried in order, so ("schedule", "weekday_at_times") is taken before
                // ("schedule", _), and any other type becomes an interval trigger. fire_type
                // defaults to 1 for conditions and to 3 elsewhere.
                var result = (trigger.Str("type"), trigger.Str("schedule")) switch
                {
                    ("weekday", _) => await tools.CreateWeekdayTrigger(indicatorId, name, from, to, trigger.Int("weekday_bitmask") ?? 62, times, fireType ?? 3,
                        useFloating, floatingMinutes, floatingAttempts, floatingInterval, useClosest, allowedSpan),
                    ("schedule", "weekday_at_times") => await tools.CreateWeekdayTrigger(indicatorId, name, from, to,
                        trigger.Int("weekday_bitmask") ?? (trigger.Bool("include_weekends") == true ? 127 : 62), times, fireType ?? 3,
                        useFloating, floatingMinutes, floatingAttempts, floatingInterval, useClosest, allowedSpan),
                    ("date_range", _) => await tools.CreateDateRangeTrigger(indicatorId, name, from, to, times, fireType ?? 3,
                        useFloating, floatingMinutes, floatingAttempts, floatingInterval, useClosest, allowedSpan),
                    ("simple", _) => await tools.CreateSimpleTrigger(indicatorId, name, string.Join(",", trigger.List("timestamps")), fireType ?? 3,
                        useFloating, floatingMinutes, floatingAttempts, floatingInterval, useClosest, allowedSpan),
                    ("schedule", _) => await tools.CreateEveryMinuteWhenTrueTrigger(indicatorId, name, trigger.Int("min_gap_minutes") ?? 0, trigger.Int("max_hits_per_day") ?? 0,
                        trigger.Str("session_start") ?? "09:30", trigger.Str("session_end") ?? "16:00", fireType ?? 3),
                    ("condition", _) => await tools.CreateConditionTrigger(indicatorId, IdMap["indicators"][trigger.Str("dependent_indicator_key")!], trigger.Str("condition")!, name,
                        fireType ?? 1, SYSAFEN_StrategySpecPreflightValidator.CompareToValue(trigger), SYSAFEN_StrategySpecPreflightValidator.TargetValue(trigger),
                        trigger.Str("target_value_unit"), trigger.Int("interval_ms") ?? 0),
                    _ => await tools.CreateIntervalTrigger(indicatorId, name, trigger.Int("interval_minutes") ?? 0, trigger.Int("max_hits_per_day") ?? 0,
                        trigger.Str("inner_trigger_type") ?? "SYSAFEN_WeekDayTrigger", JsonText(trigger, "inner_trigger_json") ?? "{}", fireType ?? 3)
                };
                // As with legs, a tool result without a captured trigger ends the apply.
                if (capture.Trigger is not { } built) return result;

                var id = Existing("triggers", trigger.Key!);
                // A trigger now under another indicator is deleted and created again under the new
                // one.
                if (id != null && _triggerIndicator.GetValueOrDefault(id.Value) != indicatorId)
                {
                    await _db.DeleteTriggerAsync(id.Value);
                    id = null;
                }
                var created = id == null;
                id ??= await _db.CreateTriggerAsync(indicatorId, built.Name, built.TriggerType, built.TriggerJson);
                // An update passes only the name and JSON, so an existing trigger keeps its stored
                // type.
                var updated = !created && await _db.UpdateTriggerAsync(id.Value, built.Name, built.TriggerJson);
                await Record("triggers", trigger.Key!, id.Value, created, updated);
            }
            return null;
        }

        /// <summary>
        /// merge deletes only what the delete_* lists name; desired_state also deletes the
        /// strategy's entities that the spec lacks.
        /// </summary>
        public async Task DeleteAsync()
        {
            var lists = new Dictionary<string, List<string>>
            {
                ["triggers"] = _spec.DeleteTriggers,
                ["indicators"] = _spec.DeleteIndicators,
                ["legs"] = _spec.DeleteLegs,
                ["leg_groups"] = _spec.DeleteLegGroups
            };
            foreach (var (kind, keys) in lists)
            {
                // Keys with no current entity are skipped.
                var doomed = keys.Select(k => Existing(kind, k)).OfType<long>().ToHashSet();
                if (_spec.ApplyMode == "desired_state")
                {
                    // desired_state adds every current entity of this kind that this run did not
                    // reach.
                    doomed.UnionWith(_existing[kind].Where(id => !IdMap[kind].ContainsValue(id)));
                }
                // Ids reached in this run are spared even when named for deletion, so a key in
                // both legs and delete_legs keeps its leg.
                foreach (var id in doomed.Where(id => !IdMap[kind].ContainsValue(id)))
                {
                    var deleted = kind switch
                    {
                        "triggers" => await _db.DeleteTriggerAsync(id),
                        "indicators" => await _db.DeleteIndicatorAsync(id),
                        "legs" => await _db.DeleteLegAsync(id),
                        _ => await _db.DeleteLegGroupAsync(id)
                    };
                    // Counted only when the delete call reports true.
                    if (deleted) Deleted[kind]++;
                }
            }
        }

        /// <summary>A field given as JSON object or as JSON string, as text.</summary>
        private static string? JsonText(SYSAFEN_SpecItem item, string field) =>
            item.Get(field) is not { } value ? null : value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
    }

    /// <summary>Takes what a tool would store, instead of storing it; reads go to the database.</summary>
    private sealed class CapturingDatabaseService : SYSAFEN_DatabaseService
    {
        /// <summary>
        /// Same connection string as the real service, so reads made by the tools still reach the
        /// database.
        /// </summary>
        public CapturingDatabaseService(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Null until a tool calls the overridden create; set by it with the row the tool built.
        /// </summary>
        public SYSAFEN_LegRow? Leg { get; private set; }
        public SYSAFEN_IndicatorRow? Indicator { get; private set; }
        public (string Name, string TriggerType, string TriggerJson)? Trigger { get; private set; }

        public override Task<long> CreateLegAsync(long group_id, string executionType, string optionType, string criterionName, decimal criterionValue1,
            decimal criterionValue2, bool highestInRange, long? dependLegId, decimal? stopLossPct, decimal? takeProfitPct, bool stopLossUseHigh,
            decimal? slippage, string? dslExitJson = null)
        {
            Leg = new SYSAFEN_LegRow
            {
                LegGroupId = group_id, ExecutionType = executionType, OptionType = optionType, CriterionName = criterionName,
                CriterionValue1 = criterionValue1, CriterionValue2 = criterionValue2, HighestInRange = highestInRange, DependLegId = dependLegId,
                StopLossPct = stopLossPct, TakeProfitPct = takeProfitPct, StopLossUseHigh = stopLossUseHigh, Slippage = slippage
            };
            // The tool sees 0 as the new id; the real id comes from the apply's own create call.
            return Task.FromResult(0L);
        }

        public override Task<long> CreateIndicatorAsync(long strategyId, string name, string type, string indicatorType, int accuracyMs, string configJson)
        {
            Indicator = new SYSAFEN_IndicatorRow { StrategyId = strategyId, Name = name, Type = type, IndicatorType = indicatorType, AccuracyMs = accuracyMs, ConfigJson = configJson };
            return Task.FromResult(0L);
        }

        public override Task<long> CreateTriggerAsync(long indicatorId, string name, string triggerType, string triggerJson)
        {
            Trigger = (name, triggerType, triggerJson);
            return Task.FromResult(0L);
        }
    }
}
