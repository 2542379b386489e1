/*
 * Checks the expression evaluator against a context of named variables: comparison and logic
 * operators, a max call, integer and float arithmetic, and that && binds tighter than ||.
 */
using System.Collections.Generic;
using NorviVan;
using Xunit;

public class ExpressionTests
{
    [Fact]
    public void ComparisonsVariablesAndCalls()
    {
        var ctx = new Expression.EvalContext(new Dictionary<string, object> { { "a", 2 }, { "b", "y" } }, null);
        Assert.True(new Expression("a >= 2 && b != 'x'").EvalBool(ctx));
        // With a = 2, each of the three comparisons is false, so the whole || chain is false.
        Assert.False(new Expression("a < 2 || a > 2 || a != 2").EvalBool(ctx));
        Assert.True(new Expression("a <= 2 && a == 2 && b == 'y'").EvalBool(ctx));
        // The sum is max(2, 3) + 2 * 2 = 3 + 4 = 7.
        Assert.Equal(7, new Expression("max(a, 3) + a * 2").Int(ctx));
        Assert.False(new Expression("missing > 1").EvalBool(ctx)); // an error gives the default errorValue
    }

    [Fact]
    public void AndBindsTighterThanOrAndFloatsStayFloats()
    {
        var ctx = new Expression.EvalContext(new Dictionary<string, object> { { "a", 0 } }, null);
        // Read as (false && false) || true, the expression is true; if || bound tighter, the
        // leading a == 1 would make it false.
        Assert.True(new Expression("a == 1 && a == 1 || a == 0").EvalBool(ctx));
        Assert.Equal(0.5f, new Expression("1.0 / 2").EvalFloat(ctx));
        Assert.Equal(0.5f, new Expression(new Expression("a + 2.0 / 4").ToString()).EvalFloat(ctx)); // written back, 2.0 reads as a float again
    }
}
