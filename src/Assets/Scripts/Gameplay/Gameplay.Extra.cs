/*
 * Script root functions that look up combat configuration and format numbers with formula links
 * for the expression engine. GetCombatData resolves the active CombatData from the evaluation
 * context. The status effect and ability lookups build on it and return null when there is no data
 * or no matching id.
 */
using System.Collections.Generic;
using static NorviVan.Expression;

namespace NorviVan
{
    public static class GameplayScriptsExtra
    {
        [ScriptRootFunction]
        public static CombatData GetCombatData([ImplicitArg] Expression.EvalContext context)
        {
            // Without a variable table no lookup is attempted, not even the GameData singleton
            // fallback.
            if (context.variables == null) return null;
            // Precedence is a combat runner's data, then the session runtime's, then the global
            // GameData singleton.
            if (context.VarOrNull("combat") is CombatRunner combat) return combat.data;
            if (context.VarOrNull("runtime") is SessionRuntime runtime) return runtime.combatData;
            return SingletonTemplate<GameData>.instance?.combatData;
        }

        [ScriptRootFunction]
        public static StatusEffectConfig StatusEffect([ImplicitArg] Expression.EvalContext context, string id)
        {
            return GetCombatData(context)?.StatusEffectById.GetValueOrDefault(id);
        }

        [ScriptRootFunction]
        public static CombatAbility CombatAbility([ImplicitArg] Expression.EvalContext context, string id)
        {
            return GetCombatData(context)?.AbilityById.GetValueOrDefault(id);
        }

        [ScriptRootFunction]
        public static string PrettyPrintFormula([ImplicitArg] Expression.EvalContext context, Expression expr )
        {
            return ExpressionSimplifier.PretyPrintFormula(expr, context);
        }

        [ScriptRootFunction]
        public static string NumberWithFormula(long number, string formula)
        {
            // For example, 12 with formula a+b gives <link="raw/a+b"><style=kw>12</style></link>.
            return $"<link=\"raw/{formula}\"><style=kw>{number}" + "</style></link>";
        }

        [ScriptRootFunction]
        public static string NumberWithFormulaPretty([ImplicitArg] Expression.EvalContext context, Expression expr)
        {
            // Evaluates the expression as an integer and uses its pretty-printed form as the link
            // target.
            return NumberWithFormula(expr.Int(context), PrettyPrintFormula(context, expr));
        }
    }
}
