/*
 * Turns a formula expression into a short label built around one stat name. It handles three
 * shapes: a lone stat read, a stat plus an addend, and a factor times a stat. The non-stat side is
 * evaluated to an integer range with the given context, and that range's display text is placed
 * beside the stat's short name. Any other shape, including a stat on the right of a plus or on the
 * left of a times, yields null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan {
using Node = Expression.Node;
using VariableExpr = Expression.VariableExpr;
using Binop = Expression.Binop;

internal static class ExpressionSimplifier
{
    /// <summary>
    /// Matches call.user.stats.X with exactly four names, or effectTarget.stats.X with exactly
    /// three; the last name is the stat.
    /// </summary>
    private static bool IsStatAccess(Node node)
    {
        if (node is VariableExpr ve)
        {
            if (ve.Names.Count == 4 && ve.Names[0] == ExpressionRootVars.CALL && ve.Names[1] == "user" && ve.Names[2] == "stats")
            {
                return true;
            }
            if (ve.Names.Count == 3 && ve.Names[0] == ExpressionRootVars.EFFECT_TARGET && ve.Names[1] == "stats")
            {
                return true;
            }
        }
        return false;
    }

    private static string PrettyPrintStatAccess(VariableExpr b)
    {
        // A stat name missing from the table gives an empty label instead of failing.
        return BaseStats.NAMES.SHORT_DISPLAY_NAMES.GetValueOrDefault(b.Names[b.Names.Count - 1], "");
    }

    public static string PretyPrintFormula(Expression amount, Expression.EvalContext evalContext)
    {
        Node Alt; // it's like an alt: +Dex or -Dex but can't be multiplied etc
        if (amount.Root is Binop binopMul)
        {
            if (binopMul.ExpressionType == Binop.Type.Add)
            {
                Alt = binopMul.left as VariableExpr;
                if (Alt != null)
                {
                    Node factor = binopMul.right;
                    if (IsStatAccess(Alt))
                    {
                        Expression.IntRange factorRange = new Expression(factor).EvalIntRange(evalContext, new Expression.IntRange(0, 0), true);
                        string statStr = PrettyPrintStatAccess(Alt as VariableExpr);
                        // An addend that evaluates to zero is shown as unknown, so a short name S
                        // becomes "S+?".
                        if (factorRange.IsZero())
                        {
                            return statStr + "+?";
                        }
                        else if (factorRange.IsSingle())
                        {
                            return statStr + "+" + factorRange.DisplayStringAlt();
                        }
                        return statStr + " + (" + factorRange.DisplayStringAlt() + ")";
                    }
                }
            }
            else if (binopMul.ExpressionType == Binop.Type.Mul)
            {
                Node factor = binopMul.left;
                Alt = binopMul.right as VariableExpr;
                if (Alt != null)
                {
                    if (IsStatAccess(Alt))
                    {
                        Expression.IntRange factorRange = new Expression(factor).EvalIntRange(evalContext, new Expression.IntRange(0, 0), true);
                        string statStr = PrettyPrintStatAccess(Alt as VariableExpr);
                        // A factor of exactly 1 drops the multiplier and shows only the stat name.
                        // Zero puts "?" before the name, a single value is joined with "*", and a
                        // wider range is put in parentheses.
                        if (factorRange.IsNumber(1))
                        {
                            return statStr ?? "";
                        }
                        if (factorRange.IsZero())
                        {
                            return "?" + statStr;
                        }
                        if (factorRange.IsSingle())
                        {
                            return factorRange.DisplayString() + "*" + statStr;
                        }
                        return "(" + factorRange.DisplayString() + ")*" + statStr;
                    }
                }
            }
        }
        else if (amount.Root is VariableExpr ve)
        {
            if (IsStatAccess(ve))
            {
                return PrettyPrintStatAccess(ve as VariableExpr);
            }
        }
        return null;
    }
}
}
