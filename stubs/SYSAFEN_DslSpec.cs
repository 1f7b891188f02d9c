// Stand-in for the backtest engine's DSL spec parser (namespace BestBackTester): the engine's
// library is not here. It parses a DSL spec into the expression tree the server's tools inspect;
// it computes no series.
using System.Globalization;
using System.Text.Json;

namespace BestBackTester;

public enum SYSAFEN_DslOutputType
{
    Decimal,
    Bool,
    Int
}

public enum SYSAFEN_DslNullHandling
{
    PropagateNulls,
    TreatNullAsZero
}

public sealed class SYSAFEN_DslSession
{
    public TimeOnly SessionOpen { get; init; } = new(9, 30);
    public TimeOnly SessionClose { get; init; } = new(16, 0);
}

public sealed class SYSAFEN_DslSpec
{
    public SYSAFEN_DslOutputType OutputType { get; init; }
    public SYSAFEN_DslNullHandling NullHandling { get; init; }
    public SYSAFEN_DslSession Session { get; init; } = new();
    public bool PersistValuesToDatabase { get; init; } = true;
    public SYSAFEN_DslExpression Expression { get; init; } = null!;

    /// <summary>
    /// Takes the wrapper {dslSpec:{...}} or {dsl_spec:{...}} or the bare spec. Throws
    /// FormatException with a message naming what it could not parse.
    /// </summary>
    public static SYSAFEN_DslSpec ParseFromConfigJson(string configJson)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(configJson);
        }
        catch (JsonException ex)
        {
            throw new FormatException("DSL: kein gültiges JSON: " + ex.Message, ex);
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("dslSpec", out var wrapped) || root.TryGetProperty("dsl_spec", out wrapped))
                {
                    root = wrapped;
                }
            }
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("DSL Spec muss ein JSON Object sein.");
            }

            var engineVersion = Text(root, "engineVersion");
            if (engineVersion != null && engineVersion != "1")
            {
                throw new FormatException($"DSL: engineVersion '{engineVersion}' wird nicht unterstützt (erlaubt: '1').");
            }

            if (!root.TryGetProperty("expression", out var expression))
            {
                throw new FormatException("DSL Spec benötigt property 'expression'.");
            }

            var session = new SYSAFEN_DslSession();
            if (root.TryGetProperty("session", out var sessionEl) && sessionEl.ValueKind == JsonValueKind.Object)
            {
                session = new SYSAFEN_DslSession
                {
                    SessionOpen = Time(sessionEl, "open") ?? session.SessionOpen,
                    SessionClose = Time(sessionEl, "close") ?? session.SessionClose
                };
            }

            return new SYSAFEN_DslSpec
            {
                OutputType = EnumValue(root, "outputType", SYSAFEN_DslOutputType.Decimal),
                NullHandling = EnumValue(root, "nullHandling", SYSAFEN_DslNullHandling.PropagateNulls),
                Session = session,
                PersistValuesToDatabase = !root.TryGetProperty("persistValuesToDatabase", out var persist) || persist.ValueKind != JsonValueKind.False,
                Expression = ParseExpression(expression, "expression")
            };
        }
    }

    private static readonly string[] BinaryOperators = { "add", "sub", "mul", "div", "and", "or", "gt", "gte", "lt", "lte", "eq", "neq", "+", "-", "*", "/", ">", ">=", "<", "<=", "==", "!=" };
    private static readonly string[] UnaryOperators = { "abs", "not", "neg" };
    private static readonly string[] RollingOperators = { "sum", "max", "min", "mean", "std" };
    private static readonly string[] SessionValueModes = { "session_open", "session_close", "prev_session_close", "next_session_open" };

    private static SYSAFEN_DslExpression ParseExpression(JsonElement el, string path)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException($"DSL: {path} muss ein Objekt mit 'kind' sein.");
        }

        var kind = (Text(el, "kind") ?? throw new FormatException($"DSL: {path}.kind fehlt.")).Trim().ToLowerInvariant();
        switch (kind)
        {
            case "const":
                return ParseConstant(el, path);
            case "source":
                return new SYSAFEN_DslSourceExpression { DataSource = Required(el, "data_source", path), Field = Text(el, "field") };
            case "session_value":
                return new SYSAFEN_DslSessionValueExpression { Mode = OneOf(el, "mode", path, SessionValueModes), Expression = Child(el, "expr", path) };
            case "session_ms":
                return new SYSAFEN_DslSessionMsExpression();
            case "ms_of_day":
                return new SYSAFEN_DslMsOfDayExpression();
            case "unary":
                return new SYSAFEN_DslUnaryExpression { Operator = OneOf(el, "op", path, UnaryOperators), Argument = Child(el, "arg", path) };
            case "binary":
                return new SYSAFEN_DslBinaryExpression { Operator = OneOf(el, "op", path, BinaryOperators), Left = Child(el, "left", path), Right = Child(el, "right", path) };
            case "cross_up":
                return new SYSAFEN_DslCrossUpExpression { Left = Child(el, "left", path), Right = Child(el, "right", path) };
            case "cross_down":
                return new SYSAFEN_DslCrossDownExpression { Left = Child(el, "left", path), Right = Child(el, "right", path) };
            case "if":
                return new SYSAFEN_DslIfExpression { Condition = Child(el, "condition", path), ThenExpression = Child(el, "then", path), ElseExpression = Child(el, "else", path) };
            case "shift":
                return new SYSAFEN_DslShiftExpression { Expression = Child(el, "expr", path), Offset = ParseOffset(el, path) };
            case "pct_change":
                return new SYSAFEN_DslPctChangeExpression { Expression = Child(el, "expr", path), Offset = ParseOffset(el, path) };
            case "rolling":
            case "rolling_mean":
            case "rolling_std":
                return new SYSAFEN_DslRollingExpression
                {
                    Operator = kind == "rolling" ? OneOf(el, "op", path, RollingOperators) : kind.Substring("rolling_".Length),
                    Expression = Child(el, "expr", path),
                    Window = ParseWindow(el, path)
                };
            case "ema":
                return new SYSAFEN_DslEmaExpression { Expression = Child(el, "expr", path), Period = PositiveInt(el, "period", path) };
            case "opening_range":
                var mode = Text(el, "mode");
                if (mode != null && mode != "points" && mode != "percent_of_open")
                {
                    throw new FormatException($"DSL: {path}.mode '{mode}' ist ungültig (erlaubt: points, percent_of_open).");
                }
                return new SYSAFEN_DslOpeningRangeExpression { Expression = Child(el, "expr", path), Minutes = PositiveInt(el, "minutes", path), Mode = mode };
            case "intraday_bucket_stat":
                // Only data_source is read; metric and the whole numbers are checked.
                var bucketSource = Required(el, "data_source", path);
                OneOf(el, "metric", path, new[] { "close_minus_open", "minute_close_minus_open" });
                foreach (var name in new[] { "lookback_years", "weekday", "weekday_bitmask" }) OptionalInt(el, name, path);
                return new SYSAFEN_DslIntradayBucketStatExpression { DataSource = bucketSource };
            case "option_quote":
                if (!el.TryGetProperty("selector", out var selector) || selector.ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException($"DSL: {path}.selector fehlt oder ist kein Objekt.");
                }
                var field = Required(el, "field", path);
                if (!Enum.TryParse<SYSAFEN_DslOptionQuoteField>(field, true, out var quoteField) || int.TryParse(field, out _))
                {
                    throw new FormatException($"DSL: {path}.field '{field}' ist ungültig (erlaubt: {string.Join(", ", Enum.GetNames<SYSAFEN_DslOptionQuoteField>())}).");
                }
                return new SYSAFEN_DslOptionQuoteExpression
                {
                    Field = quoteField,
                    Granularity = OneOf(el, "granularity", path, new[] { "MINUTE", "DAY" })
                };
            default:
                throw new FormatException($"DSL: {path}.kind '{kind}' ist unbekannt.");
        }
    }

    /// <summary>
    /// A boolean value gives a bool constant. unit 'percent' or '%', or a string value ending in
    /// '%' (e.g. '0.1%'), is divided by 100.
    /// </summary>
    private static SYSAFEN_DslExpression ParseConstant(JsonElement el, string path)
    {
        if (!el.TryGetProperty("value", out var value))
        {
            throw new FormatException($"DSL: {path}.value fehlt.");
        }
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return new SYSAFEN_DslConstantBoolExpression { Value = value.GetBoolean() };
        }

        var unit = (Text(el, "unit") ?? "raw").Trim().ToLowerInvariant();
        if (unit is not ("percent" or "%" or "fraction" or "raw"))
        {
            throw new FormatException($"DSL: {path}.unit '{unit}' ist ungültig (erlaubt: percent, %, fraction, raw).");
        }

        decimal number;
        var percent = unit is "percent" or "%";
        if (value.ValueKind == JsonValueKind.Number)
        {
            number = value.GetDecimal();
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            var text = (value.GetString() ?? "").Trim();
            if (text.EndsWith('%'))
            {
                percent = true;
                text = text[..^1].Trim();
            }
            if (bool.TryParse(text, out var b) && !percent)
            {
                return new SYSAFEN_DslConstantBoolExpression { Value = b };
            }
            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw new FormatException($"DSL: {path}.value '{value.GetString()}' ist keine Zahl.");
            }
        }
        else
        {
            throw new FormatException($"DSL: {path}.value muss Zahl, Bool oder String sein.");
        }

        return new SYSAFEN_DslConstantExpression { Value = percent ? number / 100m : number };
    }

    private static SYSAFEN_DslOffset ParseOffset(JsonElement el, string path)
    {
        if (!el.TryGetProperty("offset", out var off) || off.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException($"DSL: {path}.offset fehlt (minutes oder sessions).");
        }
        var offset = new SYSAFEN_DslOffset
        {
            Minutes = OptionalInt(off, "minutes", path + ".offset"),
            Sessions = OptionalInt(off, "sessions", path + ".offset")
        };
        if (offset.Minutes == null && offset.Sessions == null)
        {
            throw new FormatException($"DSL: {path}.offset braucht minutes oder sessions.");
        }
        if (offset.Minutes <= 0 || offset.Sessions <= 0)
        {
            throw new FormatException($"DSL: {path}.offset muss > 0 sein.");
        }
        return offset;
    }

    private static SYSAFEN_DslWindow ParseWindow(JsonElement el, string path)
    {
        if (!el.TryGetProperty("window", out var window) || window.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException($"DSL: {path}.window fehlt ({{unit:'minute', size:N}}).");
        }
        var unit = (Required(window, "unit", path + ".window")).Trim().ToLowerInvariant();
        if (unit is not ("minute" or "minutes" or "session" or "sessions"))
        {
            throw new FormatException($"DSL: {path}.window.unit '{unit}' ist ungültig (erlaubt: minute, session).");
        }
        return new SYSAFEN_DslWindow { Unit = unit, Size = PositiveInt(window, "size", path + ".window") };
    }

    private static SYSAFEN_DslExpression Child(JsonElement el, string name, string path)
    {
        if (!el.TryGetProperty(name, out var child))
        {
            throw new FormatException($"DSL: {path}.{name} fehlt.");
        }
        return ParseExpression(child, path + "." + name);
    }

    private static string? Text(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null
        };
    }

    private static string Required(JsonElement el, string name, string path)
    {
        var text = Text(el, name);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new FormatException($"DSL: {path}.{name} fehlt.");
        }
        return text;
    }

    private static string OneOf(JsonElement el, string name, string path, string[] allowed)
    {
        var text = Required(el, name, path).Trim();
        if (!allowed.Contains(text, StringComparer.OrdinalIgnoreCase))
        {
            throw new FormatException($"DSL: {path}.{name} '{text}' ist ungültig (erlaubt: {string.Join(", ", allowed)}).");
        }
        return text;
    }

    private static int? OptionalInt(JsonElement el, string name, string path)
    {
        if (!el.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return null;
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var i))
        {
            throw new FormatException($"DSL: {path}.{name} muss eine ganze Zahl sein.");
        }
        return i;
    }

    private static int PositiveInt(JsonElement el, string name, string path)
    {
        var value = OptionalInt(el, name, path) ?? throw new FormatException($"DSL: {path}.{name} fehlt.");
        if (value <= 0)
        {
            throw new FormatException($"DSL: {path}.{name} muss > 0 sein.");
        }
        return value;
    }

    private static TimeOnly? Time(JsonElement el, string name)
    {
        var text = Text(el, name);
        if (text == null) return null;
        if (!TimeOnly.TryParseExact(text.Trim(), new[] { "H:mm", "HH:mm", "HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            throw new FormatException($"DSL: session.{name} '{text}' ist keine Uhrzeit (HH:mm).");
        }
        return time;
    }

    private static T EnumValue<T>(JsonElement el, string name, T fallback) where T : struct, Enum
    {
        var text = Text(el, name);
        if (text == null) return fallback;
        if (!Enum.TryParse<T>(text.Trim(), true, out var value) || int.TryParse(text, out _))
        {
            throw new FormatException($"DSL: {name} '{text}' ist ungültig (erlaubt: {string.Join(", ", Enum.GetNames<T>())}).");
        }
        return value;
    }
}
