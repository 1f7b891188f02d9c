using BestBackTester;
using Xunit;

namespace DalvaRia.Tests;

/// <summary>The rules of the DSL parser stand-in that create_dsl_indicator, lint and explain rest on.</summary>
public sealed class DslParserRuleTests
{
    private const string Expression = """{"kind":"rolling_std","expr":{"kind":"source","data_source":"SPX_MINUTE","field":"close"},"window":{"unit":"minute","size":30}}""";

    [Theory]
    [InlineData("{\"dslSpec\":{\"expression\":" + Expression + "}}")]
    [InlineData("{\"dsl_spec\":{\"expression\":" + Expression + "}}")]
    [InlineData("{\"expression\":" + Expression + "}")]
    public void Wrapper_forms_parse_alike_with_defaults(string json)
    {
        var spec = SYSAFEN_DslSpec.ParseFromConfigJson(json);
        var rolling = Assert.IsType<SYSAFEN_DslRollingExpression>(spec.Expression);
        Assert.Equal(("std", "minute", 30), (rolling.Operator, rolling.Window.Unit, rolling.Window.Size));
        Assert.Equal("close", Assert.IsType<SYSAFEN_DslSourceExpression>(rolling.Expression).Field);
        Assert.Equal(SYSAFEN_DslOutputType.Decimal, spec.OutputType);
        Assert.Equal(SYSAFEN_DslNullHandling.PropagateNulls, spec.NullHandling);
        Assert.Equal((new TimeOnly(9, 30), new TimeOnly(16, 0)), (spec.Session.SessionOpen, spec.Session.SessionClose));
        Assert.True(spec.PersistValuesToDatabase);
    }

    [Theory]
    [InlineData("{\"kind\":\"const\",\"value\":\"0.1%\"}", 0.001)]
    [InlineData("{\"kind\":\"const\",\"value\":25,\"unit\":\"percent\"}", 0.25)]
    [InlineData("{\"kind\":\"const\",\"value\":\"1.5\",\"unit\":\"%\"}", 0.015)]
    [InlineData("{\"kind\":\"const\",\"value\":0.1,\"unit\":\"fraction\"}", 0.1)]
    public void Percent_constants_become_fractions(string constant, double expected)
    {
        var spec = SYSAFEN_DslSpec.ParseFromConfigJson("{\"expression\":" + constant + "}");
        Assert.Equal((decimal)expected, Assert.IsType<SYSAFEN_DslConstantExpression>(spec.Expression).Value);
    }

    [Fact]
    public void Boolean_constants_and_node_fields_are_read()
    {
        var spec = SYSAFEN_DslSpec.ParseFromConfigJson("""
        {"outputType":"int","nullHandling":"PropagateNulls","session":{"open":"8:30","close":"15:00"},"persistValuesToDatabase":false,
         "expression":{"kind":"if","condition":{"kind":"cross_down","left":{"kind":"opening_range","expr":{"kind":"source","data_source":"SPX_MINUTE"},"minutes":15,"mode":"percent_of_open"},
           "right":{"kind":"pct_change","expr":{"kind":"source","data_source":"SPX_EOD","field":"close"},"offset":{"sessions":1}}},
           "then":{"kind":"option_quote","selector":{"dte":0,"delta":-0.1},"field":"mid","granularity":"MINUTE"},"else":{"kind":"const","value":false}}}
        """);
        Assert.Equal(SYSAFEN_DslOutputType.Int, spec.OutputType);
        Assert.Equal(new TimeOnly(8, 30), spec.Session.SessionOpen);
        Assert.False(spec.PersistValuesToDatabase);
        var iff = Assert.IsType<SYSAFEN_DslIfExpression>(spec.Expression);
        var cross = Assert.IsType<SYSAFEN_DslCrossDownExpression>(iff.Condition);
        Assert.Equal(15, Assert.IsType<SYSAFEN_DslOpeningRangeExpression>(cross.Left).Minutes);
        Assert.Equal(1, Assert.IsType<SYSAFEN_DslPctChangeExpression>(cross.Right).Offset.Sessions);
        Assert.Equal(SYSAFEN_DslOptionQuoteField.Mid, Assert.IsType<SYSAFEN_DslOptionQuoteExpression>(iff.ThenExpression).Field);
        Assert.False(Assert.IsType<SYSAFEN_DslConstantBoolExpression>(iff.ElseExpression).Value);
    }

    [Theory]
    [InlineData("{\"outputType\":\"Decimal\"}", "expression")]
    [InlineData("[1]", "JSON Object")]
    [InlineData("{\"outputType\":\"Float\",\"expression\":{\"kind\":\"ms_of_day\"}}", "outputType")]
    [InlineData("{\"expression\":{\"kind\":\"median\"}}", "unbekannt")]
    [InlineData("{\"expression\":{\"kind\":\"shift\",\"expr\":{\"kind\":\"ms_of_day\"},\"offset\":{\"minutes\":0}}}", "> 0")]
    [InlineData("{\"expression\":{\"kind\":\"rolling\",\"op\":\"sum\",\"expr\":{\"kind\":\"ms_of_day\"},\"window\":{\"unit\":\"hour\",\"size\":2}}}", "window.unit")]
    [InlineData("{\"expression\":{\"kind\":\"binary\",\"op\":\"pow\",\"left\":{\"kind\":\"ms_of_day\"},\"right\":{\"kind\":\"ms_of_day\"}}}", "op")]
    [InlineData("{\"expression\":{\"kind\":\"option_quote\",\"selector\":{},\"field\":\"mid\",\"granularity\":\"HOUR\"}}", "granularity")]
    [InlineData("{\"expression\":{\"kind\":\"const\",\"value\":\"abc\"}}", "keine Zahl")]
    public void Unparseable_specs_throw_with_a_message_naming_the_problem(string json, string expected)
    {
        var error = Assert.Throws<FormatException>(() => SYSAFEN_DslSpec.ParseFromConfigJson(json));
        Assert.Contains(expected, error.Message);
    }
}
