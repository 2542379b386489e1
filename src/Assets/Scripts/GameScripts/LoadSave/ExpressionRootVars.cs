/*
 * Names the root variables that game expressions can reference and maps most of them to their
 * expected types in ALL, then builds two shared resolvers, one for combat scripts and one for map
 * scripts, when the class is first used. Each resolver fills a VARS table at construction with
 * fixed values and with public static methods tagged as script root functions. It then answers
 * name lookups first from that table and then from the current evaluation context. GetDefaultValue
 * supplies an object for a requested type, such as the runner, the status effect or the current
 * character, taken from the context's stored variables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace NorviVan {
internal static class ExpressionRootVars
{
    public const string RUNNER = "combat";
    public const string CONTEXT = "context";
    public const string RUNTIME = "runtime";
    public const string RANDOM = "random";

    public const string AMOUNT = "AMOUNT";
    public const string TARGET = "TARGET";
    public const string TARGET2 = "TARGET2";

    public const string EVENT = "event";
    public const string CALL = "call";

    public const string STATUS_EFFECT = "statusEffect";
    public const string EFFECT_CONFIG = "statusConfig";
    public const string EFFECT_TARGET = "effectTarget";
    public const string EFFECT_TARGET_CONTAINER = "effectTargetContainer";

    public const string AI = "ai";

    // shortcut to "call.ability.constants"
    public const string CONSTANTS = "c";

    // variables that have no external source; can handle them based on type
    public const string PREVIEW = "PREVIEW";
    public const string ROWS = "ROWS";
    public const string COLS = "COLS";
    public const string CURRENT_PC = "CURRENT_PC";
    public const string OTHER_PC = "OTHER_PC";
    public const string FOCUS_MAX = "FOCUS_MAX";
    public const string PROTECTION_PER_ARMOR = "PROTECTION_PER_ARMOR";

    /// <summary>
    /// Expected type for each root name, built in the static constructor so it exists before either
    /// resolver is created; the literal "c" entry is the same key as CONSTANTS.
    /// </summary>
    public static readonly Dictionary<string, Type> ALL;

    public static readonly CombatBuiltinResolver COMBAT_BUILTINS;
    public static readonly MapBuiltinResolver MAP_BUILTINS;

    static ExpressionRootVars()
    {
        ALL = new Dictionary<string, Type>
        {
            { CONTEXT, typeof(Expression.EvalContext) },

            { RUNNER, typeof(CombatRunner) },
            { AMOUNT, typeof(long) },
            { TARGET, typeof(CombatUnit) },
            { EVENT, typeof(object) },
            { CALL, typeof(AbilityInvocation) },
            { STATUS_EFFECT, typeof(UnitRefStatusEffect) },
            // common names
            { EFFECT_CONFIG, typeof(CommonStatusEffectConfig) },
            { "null", typeof(object) },

            // hard-coded builtin vars
            { FOCUS_MAX, typeof(int) },
            { RANDOM, typeof(IRandomGenerator) },

            { PROTECTION_PER_ARMOR, typeof(int) },
            { "c", typeof(ConstantBlock) },
            { ROWS, typeof(int) },
            { COLS, typeof(int) },
            { CURRENT_PC, typeof(PlayerCharacter) },
            { OTHER_PC, typeof(PlayerCharacter) },
        };

        // Created after ALL. Each constructor reflects over the script function classes, and a
        // duplicate function name makes Dictionary.Add throw, which surfaces as a type
        // initialization failure of this class.
        COMBAT_BUILTINS = new CombatBuiltinResolver();
        MAP_BUILTINS = new MapBuiltinResolver();
    }

    /// <summary>
    /// Shared lookup for both resolvers: VARS holds fixed values and MethodInfo objects for root
    /// functions, keyed by the name that scripts use.
    /// </summary>
    public abstract class BuiltinResolverCommon : Expression.IBuiltinResolver
    {
        public Dictionary<string, object> VARS;

        public abstract object GetDefaultValue(Expression.EvalContext context, string name, Type type);

        /// <summary>
        /// MakeBuiltinVars is virtual and is called from here, so a subclass override runs before
        /// the subclass constructor body. It must create VARS, because AddRootFuncs on the next
        /// line adds into it. For the combat resolver the order is ExpressionFunctions, then the
        /// fixed numbers, then GameplayScriptsExtra, then CombatScriptExtra.
        /// </summary>
        public BuiltinResolverCommon()
        {
            MakeBuiltinVars();
            AddRootFuncs(typeof(GameplayScriptsExtra));
        }

        /// <summary>
        /// VARS is checked before the context name, so a root function named "context" would hide
        /// the evaluation context. On a miss, TryGetValue leaves result null and false is returned,
        /// so subclasses can try their own names.
        /// </summary>
        public virtual bool Resolve(Expression.EvalContext context, string name, out object result)
        {
            if (VARS.TryGetValue(name, out result))
            {
                return true;
            }

            if (name == CONTEXT)
            {
                result = context;
                return true;
            }

            return false;
        }

        protected virtual void MakeBuiltinVars()
        {
            VARS = new Dictionary<string, object>();
            AddRootFuncs(typeof(ExpressionFunctions));
        }

        /// <summary>
        /// Takes only public static methods that carry exactly one ScriptRootFunction attribute,
        /// not counting inherited ones. The method's own name is used unless nameOverride is set
        /// and does not begin with "$", so an override of "$Map" keeps the method name. A name
        /// already in VARS makes Add throw.
        /// </summary>
        protected void AddRootFuncs(Type type)
        {
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                var attrs = m.GetCustomAttributes(typeof(Expression.ScriptRootFunction), false);
                if (attrs != null && attrs.Length == 1)
                {
                    var attr = (Expression.ScriptRootFunction)attrs[0];
                    string funcName = m.Name;
                    if (!string.IsNullOrEmpty(attr.nameOverride) && !attr.nameOverride.StartsWith("$")) // "$Map" names the group, not the function
                    {
                        funcName = attr.nameOverride;
                    }
                    VARS.Add(funcName, m);
                }
            }
        }
    }

    public class CombatBuiltinResolver : BuiltinResolverCommon
    {
        public CombatBuiltinResolver() : base()
        {
            AddRootFuncs(typeof(CombatScriptExtra));
        }

        /// <summary>
        /// Runs from the base constructor. The base creates VARS first, then these fixed combat
        /// numbers are added, so an earlier root function with one of these names would make Add
        /// throw.
        /// </summary>
        protected override void MakeBuiltinVars()
        {
            base.MakeBuiltinVars();
            VARS.Add(FOCUS_MAX, 4);
            VARS.Add(PROTECTION_PER_ARMOR, 5);
            VARS.Add(ROWS, 2);
            VARS.Add(COLS, 2);
        }

        /// <summary>
        /// Falls back to two context-derived names after VARS and "context" miss. For "c", a stored
        /// call wins over a stored status effect even when the call has no ability, and in that
        /// case the lookup fails instead of trying the effect.
        /// </summary>
        public override bool Resolve(Expression.EvalContext context, string name, out object result)
        {
            if (base.Resolve(context, name, out result))
            {
                return true;
            }

            object value;
            if (name == CONSTANTS)
            {
                if (context.variables != null && context.variables.TryGetValue(CALL, out value))
                {
                    var call = (AbilityInvocation)value;
                    if (call.ability != null)
                    {
                        result = call.ability.constants;
                        return true;
                    }
                }
                else if (context.variables != null && context.variables.TryGetValue(STATUS_EFFECT, out value))
                {
                    var effect = (StatusEffect)value;
                    result = effect.config.constants;
                    return true;
                }
                return false;
            }

            if (name == EFFECT_CONFIG)
            {
                if (context.variables != null && context.variables.TryGetValue(STATUS_EFFECT, out value))
                {
                    var effect = (StatusEffect)value;
                    result = effect.config;
                    return true;
                }
                return false;
            }

            return false;
        }

        // - discerns specific Type sources at runtime, defaults to CombatRunner
        public override object GetDefaultValue(Expression.EvalContext context, string name, Type type)
        {
            object value;

            if (type == typeof(CombatRunner) && context.TryGetValue(RUNNER, out value))
            {
                return value;
            }
            // VARS.GetType() is Dictionary<string, object>, so a request for that type under the
            // name "context" gets the context's raw variable table instead of the context object.
            if (type == VARS.GetType() && name == CONTEXT)
            {
                return context.variables;
            }
            if (type == typeof(Expression.EvalContext) && name == CONTEXT)
            {
                return context;
            }
            if (type == typeof(StatusEffect) && context.TryGetValue(STATUS_EFFECT, out value))
            {
                return value;
            }
            if (type == typeof(AbilityInvocation) && context.TryGetValue(CALL, out value))
            {
                return value;
            }
            return null;
        }
    }

    public class MapBuiltinResolver : BuiltinResolverCommon
    {
        public MapBuiltinResolver() : base()
        {
            AddRootFuncs(typeof(MapScriptsExtra));
        }

        public override bool Resolve(Expression.EvalContext context, string name, out object result)
        {
            result = null;
            object value = null;
            // This check runs before VARS, so "c" here only ever comes from a stored status
            // effect's config and never from the VARS table.
            if (name == CONSTANTS)
            {
                if (context.variables != null && context.variables.TryGetValue(STATUS_EFFECT, out value))
                {
                    StatusEffect effect = (StatusEffect)value;
                    result = effect.config.constants;
                    return true;
                }
                return false;
            }

            return base.Resolve(context, name, out result);
        }

        // - discerns specific Type sources at runtime, defaults to SessionRuntime
        public override object GetDefaultValue(Expression.EvalContext context, string name, Type type)
        {
            if (type == typeof(SessionRuntime) && context != null && context.TryGetValue(RUNTIME, out object value))
            {
                return value;
            }
            if (type == VARS.GetType() && name == CONTEXT)
            {
                return context.variables;
            }
            if (type == typeof(Expression.EvalContext) && name == CONTEXT)
            {
                return context;
            }
            if (type == typeof(StatusEffect) && context.TryGetValue(STATUS_EFFECT, out value))
            {
                return value;
            }
            if (type == typeof(PlayerCharacter) && context.TryGetValue(CURRENT_PC, out value))
            {
                return value;
            }
            return null;
        }
    }
}
}
