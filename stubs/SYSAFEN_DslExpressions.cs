// Stand-in for the backtest engine's DSL expression tree (namespace BestBackTester): the engine's
// library is not here. One class per node kind of get_dsl_schema, with the members the server's
// tools read; the engine's series computation is not rebuilt.
namespace BestBackTester;

public abstract class SYSAFEN_DslExpression
{
}

public sealed class SYSAFEN_DslConstantExpression : SYSAFEN_DslExpression
{
    public decimal Value { get; init; }
}

public sealed class SYSAFEN_DslConstantBoolExpression : SYSAFEN_DslExpression
{
    public bool Value { get; init; }
}

public sealed class SYSAFEN_DslSourceExpression : SYSAFEN_DslExpression
{
    public string DataSource { get; init; } = "";
    public string? Field { get; init; }
}

public sealed class SYSAFEN_DslSessionValueExpression : SYSAFEN_DslExpression
{
    public string Mode { get; init; } = "";
    public SYSAFEN_DslExpression Expression { get; init; } = null!;
}

public sealed class SYSAFEN_DslSessionMsExpression : SYSAFEN_DslExpression
{
}

public sealed class SYSAFEN_DslMsOfDayExpression : SYSAFEN_DslExpression
{
}

public sealed class SYSAFEN_DslUnaryExpression : SYSAFEN_DslExpression
{
    public string Operator { get; init; } = "";
    public SYSAFEN_DslExpression Argument { get; init; } = null!;
}

public sealed class SYSAFEN_DslBinaryExpression : SYSAFEN_DslExpression
{
    public string Operator { get; init; } = "";
    public SYSAFEN_DslExpression Left { get; init; } = null!;
    public SYSAFEN_DslExpression Right { get; init; } = null!;
}

public sealed class SYSAFEN_DslCrossUpExpression : SYSAFEN_DslExpression
{
    public SYSAFEN_DslExpression Left { get; init; } = null!;
    public SYSAFEN_DslExpression Right { get; init; } = null!;
}

public sealed class SYSAFEN_DslCrossDownExpression : SYSAFEN_DslExpression
{
    public SYSAFEN_DslExpression Left { get; init; } = null!;
    public SYSAFEN_DslExpression Right { get; init; } = null!;
}

public sealed class SYSAFEN_DslIfExpression : SYSAFEN_DslExpression
{
    public SYSAFEN_DslExpression Condition { get; init; } = null!;
    public SYSAFEN_DslExpression ThenExpression { get; init; } = null!;
    public SYSAFEN_DslExpression ElseExpression { get; init; } = null!;
}

public sealed class SYSAFEN_DslOffset
{
    public int? Minutes { get; init; }
    public int? Sessions { get; init; }
}

public sealed class SYSAFEN_DslShiftExpression : SYSAFEN_DslExpression
{
    public SYSAFEN_DslExpression Expression { get; init; } = null!;
    public SYSAFEN_DslOffset Offset { get; init; } = new();
}

public sealed class SYSAFEN_DslPctChangeExpression : SYSAFEN_DslExpression
{
    public SYSAFEN_DslExpression Expression { get; init; } = null!;
    public SYSAFEN_DslOffset Offset { get; init; } = new();
}

public sealed class SYSAFEN_DslWindow
{
    public string Unit { get; init; } = "";
    public int? Size { get; init; }
}

public sealed class SYSAFEN_DslRollingExpression : SYSAFEN_DslExpression
{
    public string Operator { get; init; } = "";
    public SYSAFEN_DslExpression Expression { get; init; } = null!;
    public SYSAFEN_DslWindow Window { get; init; } = new();
}

public sealed class SYSAFEN_DslEmaExpression : SYSAFEN_DslExpression
{
    public SYSAFEN_DslExpression Expression { get; init; } = null!;
    public int Period { get; init; }
}

public sealed class SYSAFEN_DslOpeningRangeExpression : SYSAFEN_DslExpression
{
    public SYSAFEN_DslExpression Expression { get; init; } = null!;
    public int Minutes { get; init; }
    public string? Mode { get; init; }
}

public sealed class SYSAFEN_DslIntradayBucketStatExpression : SYSAFEN_DslExpression
{
    public string DataSource { get; init; } = "";
}

public enum SYSAFEN_DslOptionQuoteField
{
    Bid,
    Ask,
    Mid,
    Last,
    Delta,
    Gamma,
    Theta,
    Vega,
    ImpliedVolatility,
    Volume,
    OpenInterest
}

/// <summary>The option_quote selector (which contract to read); the tools show only its type.</summary>
public sealed class SYSAFEN_DslOptionSelector
{
}

public sealed class SYSAFEN_DslOptionQuoteExpression : SYSAFEN_DslExpression
{
    public SYSAFEN_DslOptionSelector Selector { get; init; } = new();
    public SYSAFEN_DslOptionQuoteField Field { get; init; }
    public string Granularity { get; init; } = "MINUTE";
}
