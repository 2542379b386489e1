/*
 * Parses text in a small expression language into a tree of Node objects, and evaluates that tree
 * against an EvalContext of named variables plus a builtin resolver. Parsing is recursive descent:
 * ParseLogicExpr calls ParseEqExpression, then ParseCompareExpr, ParseAddSubExpr, ParseMulDivExpr,
 * ParseUnaryOp and finally ParseAtom or ParseFuncOrVariable. Each level consumes its own operators
 * and stops at characters that belong to an outer level. Evaluation walks the tree and produces
 * tagged Value structs (integer, float, range or object), coercing mixed operands in Binop. Root
 * names are looked up first in the context dictionary, then in the builtins, and dotted members
 * through reflection; a per-evaluation variableStack detects Expression variables that refer to
 * themselves. ToString prints the tree back with minimal parentheses, and the XmlText property
 * round-trips through that printer and the parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Xml.Serialization;
using System.Reflection;
using UnityEngine;

/*
 Expression language:

 All standard binary operators, use parentheses to group.
 variables are of form "a1.b2.asd2". Dots accesses members of objects. 

 ""     string
 123    int
 123.2    float
 "Hello"   string
 R(3,7)  range
 a - b         subtraction
 a + b         addition
 a * b         multiplication
 a / b         division
 a % b         modulo
 !a
 (a)           grouping
 func1()
 func2(1)
 func3(1,3)
 varname
 varname.subfield.subfield(1)   -- dotted access
 a == b
 a != b
 a < b
 a > b
 a <= b
 a >= b
 a || b
 a && b     
       
*/
namespace NorviVan
{
    /// <summary>
    /// Holds one tree in root. The tree comes from parsing text, from the constructors, or from the
    /// Modify methods, which wrap the current root in new nodes. Every Eval entry point builds a
    /// fresh EvalExecContext for its call, so recursion tracking never carries over between calls.
    /// </summary>
    public class Expression
    {
        /// <summary>
        /// Tolerance for float comparisons in DoOpFloat and for Value.ToBool on floats. For
        /// example, a float of 0.000005 reads as false, and 1.000005 counts as equal to 1.0.
        /// </summary>
        private const float FLOATING_EQ = 1e-05f;

        /// <summary>
        /// ONE and ZERO are shared instances holding ConstInt roots. The Modify methods reassign
        /// root on whatever instance they are called on, so calling them here would change the
        /// value for every holder of the shared instance.
        /// </summary>
        public static readonly Expression ONE = new Expression(1);
        public static readonly Expression ZERO = new Expression(0);

        /// <summary>
        /// Marks a parameter that GetArgs fills from builtins.GetDefaultValue, looked up by the
        /// parameter's name and type, instead of from the script's argument list. A null result
        /// from the resolver makes the call throw.
        /// </summary>
        [System.AttributeUsage(System.AttributeTargets.Parameter, AllowMultiple = false)]
        public class ImplicitArg : System.Attribute
        {
        }

        [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
        public class ScriptRootFunction : System.Attribute
        {
            public string nameOverride = "";

            public ScriptRootFunction(string name = "")
            {
                this.nameOverride = name;
            }
        }

        /// <summary>
        /// LookupVariable uses this when a type exposes several public members with the same name.
        /// It picks the first member carrying the attribute; without one, an overloaded name
        /// throws.
        /// </summary>
        [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
        public class MethodPreference : System.Attribute
        {
            public MethodPreference() { }
        }

        /// <summary>
        /// Tagged value passed between nodes. The type field decides which cast is applied to the
        /// boxed value field. A default-constructed Value has type Integer, because Integer is the
        /// first enum member, and a null value.
        /// </summary>
        public struct Value
        {
            public enum Type
            {
                Integer,
                Float,
                Range,
                Object
            }

            public Expression.Value.Type type;
            /// <summary>
            /// Holds a boxed long for Integer, a boxed float for Float, a Range struct for Range,
            /// and any object (including null) for Object.
            /// </summary>
            private object value;

            public Value(long v)
            {
                this.type = Type.Integer;
                value = v;
            }

            public Value(float v)
            {
                this.type = Type.Float;
                value = v;
            }

            public static Value FromRange(Expression.Range v)
            {
                Value ret = new Value();
                ret.type = Type.Range;
                ret.value = v;
                return ret;
            }

            public static Value FromObj(object v)
            {
                Value ret = new Value();
                ret.type = Type.Object;
                ret.value = v;
                return ret;
            }

            /// <summary>
            /// A float is truncated toward zero by the cast, so 2.9f gives 2 and -2.9f gives -2. An
            /// object gives 1 when non-null and 0 when null. A Range does not give a fixed number:
            /// it asks the "random" context variable for a value each time it is converted.
            /// </summary>
            public long ToInt(ref EvalExecContext c)
            {
                switch (type)
                {
                    case Type.Integer:
                        return (long)value;
                    case Type.Float:
                        return (long)(float)value;
                    case Type.Range:
                        var r = (Expression.Range)value;
                        // The "random" variable is cast to IRandomGenerator, and its Range method
                        // receives both bounds converted through ToInt and narrowed to int. Every
                        // conversion therefore makes a new draw, and a bound that is itself a
                        // range draws as well.
                        return ((IRandomGenerator)c.context.variables.GetValueOrDefault("random", null)).Range((int)r.low.ToInt(ref c), (int)r.high.ToInt(ref c));
                    case Type.Object:
                        return value == null ? 0 : 1;
                    default:
                        return -1;
                }
            }

            /// <summary>
            /// Scalars become degenerate ranges with low equal to high, so 4 becomes 4..4. An
            /// object becomes 1..1 or 0..0 depending on whether it is null. An existing range is
            /// returned unchanged.
            /// </summary>
            public Expression.Range ToRange(ref EvalExecContext c)
            {
                switch (type)
                {
                    case Type.Integer:
                        return new Range(new Value((long)value), new Value((long)value));
                    case Type.Float:
                        return new Range(new Value((float)value), new Value((float)value));
                    case Type.Range:
                        return (Range)value;
                    case Type.Object:
                        var v = this.ToInt(ref c);
                        return new Range(new Value(v), new Value(v));
                    default:
                        return new Range(new Value(-1), new Value(-1));
                }
            }

            /// <summary>
            /// A Range goes through ToInt, so it draws an integer from the random generator and
            /// widens it to float. An object gives 1 or 0 as it does in ToInt.
            /// </summary>
            public float ToFloat(ref EvalExecContext c)
            {
                switch (type)
                {
                    case Type.Integer:
                        return (long)value;
                    case Type.Float:
                        return (float)value;
                    case Type.Range:
                        return ToInt(ref c);
                    case Type.Object:
                        {
                            if (value != null) return 1;
                            return 0;
                        }
                    default:
                        return -1.0f;
                }
            }

            /// <summary>
            /// Returns the boxed payload as stored, so an Integer comes back as a boxed long and a
            /// Range as the Range struct.
            /// </summary>
            public object ToObject()
            {
                return value;
            }

            /// <summary>
            /// An integer is true when non-zero, a float when its absolute value exceeds
            /// FLOATING_EQ, and an object when non-null. A Range value falls to the default case
            /// and reads as false.
            /// </summary>
            public bool ToBool()
            {
                switch (type)
                {
                    case Type.Integer:
                        return (long)value != 0;
                    case Type.Float:
                        return Mathf.Abs((float)value) > FLOATING_EQ;
                    case Type.Object:
                        return value != null;
                    default:
                        return false;
                }
            }
        };

        /// <summary>
        /// Both bounds are Values, so they can be integers, floats or further ranges. The
        /// constructor does not reorder the bounds: R(7,3) keeps low 7 and high 3 until an
        /// operation such as Mul or negation swaps them.
        /// </summary>
        public struct Range
        {
            public Value low;
            public Value high;

            public Range(Expression.Value low, Expression.Value high)
            {
                this.low = low;
                this.high = high;
            }

            public override string ToString()
            {
                // Prints both raw payloads joined by a dash, so a range from -3 to 5 prints as
                // "-3-5".
                return string.Format("{0}-{1}", low.ToObject(), high.ToObject());
            }
        };

        /// <summary>
        /// Passed by ref through every Eval call, so nested evaluations see the same context.
        /// variableStack is a reference to one HashSet, so even copies of this struct add to and
        /// remove from the same set.
        /// </summary>
        public struct EvalExecContext
        {
            public EvalContext context;
            public HashSet<string> variableStack;

            public EvalExecContext(EvalContext context = null)
            {
                // A missing context gets a new EvalContext with null builtins, which that
                // constructor replaces with ExpressionRootVars.COMBAT_BUILTINS.
                this.context = context != null ? context : new EvalContext((IBuiltinResolver)null);
                // Holds the joined dotted names, such as "a.b", of the root-started variables
                // currently being evaluated. LookupVariable uses it to detect recursion.
                variableStack = new HashSet<string>();
            }
        }

        /// <summary>
        /// Variable store for one evaluation. The dictionary is created lazily by InitVars and may
        /// stay null; VarOrNull and TryGetValue treat a null dictionary as empty.
        /// </summary>
        public class EvalContext
        {
            public Dictionary<string, object> variables;
            public IBuiltinResolver builtins;

            public EvalContext(
              Dictionary<string, object> vars = null,
              IBuiltinResolver builtins = null)
            {
                this.variables = vars;
                this.builtins = builtins;
                // A context always ends up with a resolver unless builtins is reassigned
                // afterwards, so GetRootVariable and GetArgs have something to consult for names
                // that are not in variables.
                if (builtins == null)
                    this.builtins = ExpressionRootVars.COMBAT_BUILTINS;
            }

            public EvalContext(IBuiltinResolver builtins)
              : this((Dictionary<string, object>)null, builtins)
            {
            }

            /// <summary>
            /// Adds the tuples in list order through Add. A name that appears twice keeps its last
            /// value, because Add overwrites.
            /// </summary>
            public EvalContext(
              List<(string, object)> vars,
              IBuiltinResolver builtins = null)
              : this((Dictionary<string, object>)null, builtins)
            {
                foreach ((string str, object obj) in vars)
                    Add(str, obj);
            }

            public object VarOrNull(string name)
            {
                if (variables == null) return null;
                return variables.GetValueOrDefault(name);
            }

            public bool TryGetValue(string name, out object result)
            {
                if (variables != null) return variables.TryGetValue(name, out result);
                result = null;
                return false;
            }

            /// <summary>
            /// MemberwiseClone copies the references, and the dictionary is then replaced with a
            /// new copy. SetVar on the copy therefore leaves the original's entries alone, while
            /// the stored values themselves and the builtins resolver stay shared.
            /// </summary>
            public Expression.EvalContext Copy()
            {
                EvalContext memberwiseClone = (EvalContext)this.MemberwiseClone();
                if (memberwiseClone.variables != null)
                    memberwiseClone.variables = new Dictionary<string, object>((IDictionary<string, object>)this.variables);
                return memberwiseClone;
            }

            private void InitVars()
            {
                if (variables != null)
                    return;
                variables = new Dictionary<string, object>();
            }

            public void SetVar(string name, object value)
            {
                InitVars();
                variables[name] = value;
            }

            /// <summary>
            /// Add variable to a copy of the context only if not already present
            /// or present but with different value. This saves on allocations.
            /// </summary>
            public EvalContext SetVarCOW(string name, object value)
            {
                object oldValue;
                // The check is reference equality on object. Boxed numbers are new boxes on every
                // call, so SetVarCOW("x", 5) copies each time, while passing the same
                // reference-type instance again returns this without allocating.
                if (variables != null && variables.TryGetValue(name, out oldValue) && value == oldValue)
                    return this;
                var newVars = Copy();
                newVars.SetVar(name, value);
                return newVars;
            }

            /// <summary>
            /// Same effect as SetVar: an existing name is overwritten rather than rejected.
            /// </summary>
            public void Add(string name, object value)
            {
                InitVars();
                variables[name] = value;
            }

            public void RemoveVar(string name)
            {
                // Removing a name that is not present leaves the dictionary unchanged.
                if (!variables.ContainsKey(name))
                    return;
                variables.Remove(name);
            }

            /// <summary>
            /// Logs each entry through Unity's Debug.Log. Expression values are wrapped in
            /// parentheses so they can be told apart from plain values in the log.
            /// </summary>
            public void Dump()
            {
                if (variables == null)
                    return;
                foreach (KeyValuePair<string, object> variable in variables)
                {
                    if (variable.Value is Expression expression)
                        UnityEngine.Debug.Log(string.Format("v {0} : ({1})", variable.Key, expression));
                    else
                        UnityEngine.Debug.Log(string.Format("v {0} : {1}", variable.Key, variable.Value));
                }
            }
        }

        /// <summary>
        /// Base of every tree node. Eval produces a Value from the shared execution context, and
        /// Traverse walks the subtree in pre-order.
        /// </summary>
        public abstract class Node
        {
            /// <summary>
            /// The visitor can set visitChildren to false to stop descent below the current node.
            /// Each override reads the flag only after the visitor returns.
            /// </summary>
            public delegate T visit<T>(Expression.Node n, ref bool visitChildren);

            public abstract Expression.Value Eval(ref EvalExecContext context);

            /// <summary>
            /// Leaf nodes have no children, so only the visitor's result is returned. Neither
            /// combine nor the flag is used here.
            /// </summary>
            public virtual T Traverse<T>(visit<T> visitor, Func<T, T, T> combine)
            {
                bool visitChildren = true;
                return visitor(this, ref visitChildren);
            }
        }

        public class ConstInt : Expression.Node
        {
            private long value;

            public long Value => this.value;

            public ConstInt(long value) => this.value = value;

            /// <summary>
            /// Always yields an Integer Value; ConstInt is the only constant that keeps its number
            /// as a long.
            /// </summary>
            public override Expression.Value Eval(ref EvalExecContext a) => new Expression.Value(this.value);

            public override string ToString() => this.value.ToString();
        }

        public class ConstFloat : Expression.Node
        {
            private float value;

            public float Value => this.value;

            public ConstFloat(float value) => this.value = value;

            public override Expression.Value Eval(ref EvalExecContext a) => new Expression.Value(this.value);

            /// <summary>
            /// Produces text that the parser reads back as a float rather than an integer.
            /// </summary>
            public override string ToString() => FormatFloat(this.value);

            private static string FormatFloat(float v)
            {
                // Round-trip formatting in the invariant culture keeps every digit. "E+" is
                // stripped because the number reader accepts '-' after an exponent mark but not
                // '+'; for example, 1e20f prints as "1E+20" and becomes "1E20".
                string s = v.ToString("R", CultureInfo.InvariantCulture).Replace("E+", "E");
                // ".0" is added only when the text has no '.', 'E' or 'e'. So 3f prints as "3.0",
                // while 0.5f stays "0.5".
                return s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 ? s + ".0" : s;
            }
        }

        public class ConstString : Expression.Node
        {
            private string value;

            public string Value => this.value;

            public ConstString(string value) => this.value = value;

            /// <summary>
            /// Strings evaluate as Object values. 'a' == 'a' therefore reaches the string
            /// comparison in DoObjectOp, while 'a' + 1 turns the non-null string into 1 and yields
            /// 2.
            /// </summary>
            public override Expression.Value Eval(ref EvalExecContext a) => Expression.Value.FromObj(this.value);

            /// <summary>
            /// readString ends a literal at the next occurrence of its opening quote. Single quotes
            /// are used by default, and double quotes when the value itself contains a single
            /// quote, so such text still reads back as one literal.
            /// </summary>
            public override string ToString() => this.value.IndexOf('\'') < 0 ? "'" + this.value + "'" : "\"" + this.value + "\"";
        }

        // const obj only makes sense on arrays of strings
        public class ConstObj : Expression.Node, System.IEquatable<Expression.ConstObj>
        {
            private object value;

            public object Value => value;

            public ConstObj(object value)
            {
                this.value = value;
            }

            public override Expression.Value Eval(ref EvalExecContext a) => Expression.Value.FromObj(this.value);

            /// <summary>
            /// Checks, in order: the same node, the same payload reference, and then
            /// element-by-element equality of two string arrays. Every other pair of payloads is
            /// unequal.
            /// </summary>
            public bool Equals(ConstObj other)
            {
                if (other == null) return false;
                if (this == other) return true;
                if (this.value == other.value) return true;
                if (this.value is string[] va && other.value is string[] vb)
                    return va.SequenceEqual(vb);
                return false;
            }

            public override string ToString()
            {
                // Prints string arrays in the strings('a,b') form that HandleBuiltin splits on
                // commas. The printed text therefore parses back to an equal ConstObj; any other
                // payload prints as "????".
                if (value is string[] ar) return "strings('" + string.Join(",", ar) + "')";
                return "????";
            }
        }

        /// <summary>
        /// Node for every two-operand operator. Min and Max are built only from min() and max()
        /// calls, so they print as calls and have no infix symbol.
        /// </summary>
        public class Binop : Expression.Node
        {
            private Expression.Node a;
            private Expression.Node b;
            public Expression.Binop.Type type;

            public Expression.Node left => this.a;

            public Expression.Node right => this.b;

            public Expression.Binop.Type ExpressionType => this.type;

            public Binop(Expression.Node a, Expression.Node b, Expression.Binop.Type type)
            {
                this.a = a;
                this.b = b;
                this.type = type;
            }

            /// <summary>
            /// Pre-order walk: the visitor sees this node first, then the left subtree and then the
            /// right subtree, each result folded in with combine, unless the visitor cleared
            /// visitChildren.
            /// </summary>
            public override T Traverse<T>(Expression.Node.visit<T> visitor, Func<T, T, T> combine)
            {
                bool visitChildren = true;
                T obj = visitor(this, ref visitChildren);
                if (visitChildren)
                {
                    obj = combine(obj, this.left.Traverse<T>(visitor, combine));
                    obj = combine(obj, this.right.Traverse<T>(visitor, combine));
                }
                return obj;
            }

            public enum Type
            {
                Add,
                Sub,
                Mul,
                Div,
                Mod,
                Min,
                Max,
                Lt,
                Gt,
                Le,
                Ge,
                Eq,
                InEq,
                And,
                Or,
            }

            /// <summary>
            /// Float version of the operators. Comparisons apply the FLOATING_EQ margin and return
            /// 1 or 0 as floats; for example, Lt(1.0, 1.000005) tests 1.00001 &lt; 1.000005 and
            /// gives 0, so near-equal values do not count as less. Mod has no float case and
            /// throws.
            /// </summary>
            private float DoOpFloat(float a, float b, Binop.Type type)
            {
                switch (type)
                {
                    case Type.Add: return a + b;
                    case Type.Sub: return a - b;
                    case Type.Mul: return a * b;
                    case Type.Div: return a / b;
                    case Type.Min: return a > b ? b : a;
                    case Type.Max: return a < b ? b : a;
                    case Type.Lt: return a + FLOATING_EQ < b ? 1 : 0;
                    case Type.Gt: return a > b + FLOATING_EQ ? 1 : 0;
                    case Type.Le: return a < b + FLOATING_EQ ? 1 : 0;
                    // Subtracting the margin makes near-equal values count as greater-or-equal, so
                    // Ge(0.999998, 1.0) gives 1.
                    case Type.Ge: return a > b - FLOATING_EQ ? 1 : 0;
                    case Type.Eq: return (Mathf.Abs(a - b) < FLOATING_EQ) ? 1 : 0;
                    case Type.InEq: return (Mathf.Abs(a - b) > FLOATING_EQ) ? 1 : 0;
                    default: throw new System.ArgumentException($"Unsupported operator {type}");
                }
            }

            /// <summary>
            /// Integer version of the operators, with C# long semantics. Division truncates toward
            /// zero, so 7/2 is 3 and -7/2 is -3. The remainder takes the sign of the dividend, so
            /// -7%3 is -1. Dividing by zero raises DivideByZeroException.
            /// </summary>
            private long DoOpInt(long a, long b, Binop.Type type)
            {
                switch (type)
                {
                    case Type.Add: return a + b;
                    case Type.Sub: return a - b;
                    case Type.Mul: return a * b;
                    case Type.Div: return a / b;
                    case Type.Mod: return a % b;
                    case Type.Lt: return a < b ? 1 : 0;
                    case Type.Gt: return a > b ? 1 : 0;
                    case Type.Le: return a <= b ? 1 : 0;
                    case Type.Ge: return a >= b ? 1 : 0;
                    case Type.Eq: return a == b ? 1 : 0;
                    case Type.InEq: return a != b ? 1 : 0;
                    case Type.Min: return a <= b ? a : b;
                    case Type.Max: return a >= b ? a : b;
                    default: throw new System.ArgumentException($"Unsupported operator {type}");
                }
            }

            /// <summary>
            /// Handles two operands that are both objects, and supports only equality. Strings
            /// compare by value. An enum compares to another enum with Equals, or to a string
            /// parsed into the enum's type ignoring case; a string that names no member makes
            /// Enum.Parse throw. Everything else compares by reference.
            /// </summary>
            private Value DoObjectOp(object a, object b, Binop.Type type)
            {
                switch (type)
                {
                    case Type.Eq:
                        if (a is string sa && b is string sb)
                            return new Value(sa == sb ? 1 : 0);
                        if (a is System.Enum ea)
                        {
                            if (b is System.Enum eb)
                                return new Value(ea.Equals(eb) ? 1 : 0);
                            else if (b is string sc)
                                return new Value(ea.Equals(System.Enum.Parse(ea.GetType(), sc, true)) ? 1 : 0);
                        }
                        // The == here is on object, so it is reference equality; null == null
                        // gives 1.
                        return new Value(a == b ? 1 : 0);
                    case Type.InEq:
                        // Inequality is defined as the inverse of the Eq result, so it follows the
                        // same string and enum rules.
                        var r = DoObjectOp(a, b, Type.Eq);
                        return new Value(r.ToBool() ? 0 : 1);
                    default: throw new System.ArgumentException($"Unsupported operator {type}");
                }
            }

            /// <summary>
            /// Only 0 and 1 qualify. These are exactly the values that float comparisons produce,
            /// so such results can rejoin integer arithmetic without losing anything.
            /// </summary>
            private bool IsLosslessFloat(float v)
            {
                return v == 0 || v == 1.0f;
            }

            /// <summary>
            /// Callers reach this only after IsLosslessFloat, so the input is 0 or 1 and maps to
            /// the integer 0 or 1.
            /// </summary>
            private Value FromLosslessFloat(float v)
            {
                if (v > 0)
                    return new Value((long)1);
                else
                    return new Value((long)0);
            }

            /// <summary>
            /// Coerces mismatched operand types before dispatching. A 0 or 1 float beside an
            /// integer becomes an integer. For the float-on-the-left case, Div is excluded, so
            /// 1.0/2 gives 0.5 but 3/1.0 gives integer 3. An object beside a number becomes 1 or 0.
            /// Any remaining integer/float mix widens both sides to float.
            /// </summary>
            private Value DoOpNumber(ref EvalExecContext c, Value va, Value vb, Binop.Type type)
            {
                if (va.type != vb.type)
                {
                    if (va.type == Value.Type.Float && vb.type == Value.Type.Integer && type != Type.Div && IsLosslessFloat(va.ToFloat(ref c)))
                    {
                        va = FromLosslessFloat(va.ToFloat(ref c));
                        return new Value(DoOpInt(va.ToInt(ref c), vb.ToInt(ref c), type));
                    }
                    else if (va.type == Value.Type.Integer && vb.type == Value.Type.Float && IsLosslessFloat(vb.ToFloat(ref c)))
                    {
                        vb = FromLosslessFloat(vb.ToFloat(ref c));
                        return new Value(DoOpInt(va.ToInt(ref c), vb.ToInt(ref c), type));
                    }
                    else
                    {
                        // Reached when the types still differ after the lossless checks. An object
                        // mixed with a number collapses to 1 if non-null and 0 if null, so a set
                        // object plus 2 gives 3.
                        if (va.type == Value.Type.Object)
                            va = new Value(va.ToBool() ? 1 : (long)0);
                        if (vb.type == Value.Type.Object)
                            vb = new Value(vb.ToBool() ? 1 : (long)0);
                        // After the object collapse, an integer facing a float is widened: 2 + 0.5
                        // becomes 2.0 + 0.5 and yields the float 2.5.
                        if (va.type != vb.type)
                        {
                            if (va.type == Value.Type.Integer)
                                va = new Value((float)va.ToInt(ref c));
                            if (vb.type == Value.Type.Integer)
                                vb = new Value((float)vb.ToInt(ref c));
                        }
                    }
                }
                // The dispatch goes by the left type after equalising. An object on the left here
                // means both sides were objects, because a mixed object would already have become
                // an integer.
                if (va.type == Value.Type.Integer)
                    return new Value(DoOpInt(va.ToInt(ref c), vb.ToInt(ref c), type));
                else if (va.type == Value.Type.Object)
                    return DoObjectOp(va.ToObject(), vb.ToObject(), type);
                float r = DoOpFloat(va.ToFloat(ref c), vb.ToFloat(ref c), type);
                // Float comparison results are turned back into Integer 0 or 1, so a comparison
                // always yields an integer whatever its operand types.
                if (type == Type.Eq || type == Type.InEq || type == Type.Ge || type == Type.Gt || type == Type.Lt || type == Type.Le)
                    return new Value(r > 0 ? 1 : 0);
                return new Value(r);
            }

            /// <summary>
            /// Interval-style arithmetic on two ranges. Add pairs the bounds. Sub crosses them, so
            /// R(5,10) - R(1,3) gives R(2,9). Mul pairs the bounds and reorders them. Max applies
            /// pairwise. Eq needs both bounds equal, and InEq inverts it. Div, Mod, Min and the
            /// ordering comparisons throw.
            /// </summary>
            public Expression.Value RangeOp(ref EvalExecContext c, Expression.Range a, Expression.Range b, Binop.Type op)
            {
                switch (op)
                {
                    case Expression.Binop.Type.Eq:
                        return new Expression.Value(this.DoOpNumber(ref c, a.low, b.low, op).ToBool() && this.DoOpNumber(ref c, a.high, b.high, op).ToBool() ? 1 : 0);
                    case Expression.Binop.Type.InEq:
                        Expression.Value v = this.RangeOp(ref c, a, b, Expression.Binop.Type.Eq);
                        return new Expression.Value(v.ToBool() ? 0 : 1);
                    case Expression.Binop.Type.Add:
                        return Expression.Value.FromRange(new Expression.Range(this.DoOpNumber(ref c, a.low, b.low, op), this.DoOpNumber(ref c, a.high, b.high, op)));
                    case Expression.Binop.Type.Sub:
                        // Crossing the bounds gives the widest spread: low is a.low minus b.high,
                        // and high is a.high minus b.low.
                        return Expression.Value.FromRange(new Expression.Range(this.DoOpNumber(ref c, a.low, b.high, op), this.DoOpNumber(ref c, a.high, b.low, op)));
                    case Expression.Binop.Type.Mul:
                        {
                            var r = new Expression.Range(this.DoOpNumber(ref c, a.low, b.low, op), this.DoOpNumber(ref c, a.high, b.high, op));
                            // A negative factor can invert the bounds. R(1,3) * -2 first gives low
                            // -2 and high -6, and the swap stores R(-6,-2).
                            if (DoOpNumber(ref c, r.high, r.low, Type.Lt).ToBool())
                            {
                                var swap = r.low;
                                r.low = r.high;
                                r.high = swap;
                            }
                            return Expression.Value.FromRange(r);
                        }
                    case Expression.Binop.Type.Max:
                        {
                            // Both bounds pass through DoOpNumber with Max, so max(R(1,5), 3)
                            // gives R(3,5).
                            Expression.Value low = this.DoOpNumber(ref c, a.low, b.low, Expression.Binop.Type.Max);
                            Expression.Value high = this.DoOpNumber(ref c, a.high, b.high, Expression.Binop.Type.Max);
                            return Expression.Value.FromRange(new Expression.Range(low, high));
                        }
                    default:
                        throw new System.ArgumentException($"Unsupported operator {op}");
                }
            }

            /// <summary>
            /// The left operand is always evaluated first. For &amp;&amp; and || the right operand
            /// is evaluated only when needed, and the result is integer 0 or 1.
            /// </summary>
            public override Expression.Value Eval(ref EvalExecContext c)
            {
                Expression.Value va = this.a.Eval(ref c);
                if (this.type == Expression.Binop.Type.And)
                    return new Expression.Value(va.ToBool() && this.b.Eval(ref c).ToBool() ? 1 : 0);
                if (this.type == Expression.Binop.Type.Or)
                    return new Expression.Value(va.ToBool() || this.b.Eval(ref c).ToBool() ? 1 : 0);
                // If either operand is a Range, both are turned into ranges and combined with
                // RangeOp rather than drawn. So 2 + R(1,3) yields the range R(3,5), while R(1,3) <
                // 2 throws because RangeOp has no case for Lt.
                Expression.Value vb = this.b.Eval(ref c);
                return va.type != Expression.Value.Type.Range && vb.type != Expression.Value.Type.Range ? this.DoOpNumber(ref c, va, vb, this.type) : this.RangeOp(ref c, va.ToRange(ref c), vb.ToRange(ref c), this.type);
            }

            /// <summary>
            /// Min and Max have no symbol and would return "???". ToString handles them before
            /// asking for a symbol.
            /// </summary>
            public string OpChar()
            {
                switch (this.type)
                {
                    case Expression.Binop.Type.Add:
                        return "+";
                    case Expression.Binop.Type.Sub:
                        return "-";
                    case Expression.Binop.Type.Mul:
                        return "*";
                    case Expression.Binop.Type.Div:
                        return "/";
                    case Expression.Binop.Type.Mod:
                        return "%";
                    case Expression.Binop.Type.Lt:
                        return "<";
                    case Expression.Binop.Type.Gt:
                        return ">";
                    case Expression.Binop.Type.Le:
                        return "<=";
                    case Expression.Binop.Type.Ge:
                        return ">=";
                    case Expression.Binop.Type.Eq:
                        return "==";
                    case Expression.Binop.Type.InEq:
                        return "!=";
                    case Expression.Binop.Type.And:
                        return "&&";
                    case Expression.Binop.Type.Or:
                        return "||";
                    default:
                        return "???";
                }
            }

            // Higher priority binds tigther
            private static int opPriority(Expression.Binop.Type type)
            {
                // These priorities serve only printing, through needParen; parsing precedence
                // comes from the chain of Parse methods. Min and Max get 8 because they print as
                // function calls and never need parentheses.
                switch (type)
                {
                    case Type.Add:
                    case Type.Sub:
                        return 3;
                    case Type.Mul:
                    case Type.Div:
                    case Type.Mod:
                        return 4;

                    case Type.Min:
                    case Type.Max:
                        return 8;

                    case Type.Lt:
                    case Type.Gt:
                    case Type.Le:
                    case Type.Ge:
                        return 2;

                    case Type.Eq:
                    case Type.InEq:
                        return 1;

                    case Type.Or:
                    case Type.And:
                        return 0;
                    default:
                        return -1;
                }
            }

            // Higher priority binds tigther
            private static int unaryOpPriority(char c)
            {
                // Under a Mul parent (4), a negated child (3) gets parentheses, as in a*(-x).
                // Under Add (3) it also gets them, because the check uses >=. A '!' child (5) sits
                // below no arithmetic parent, so a*!b prints bare.
                switch (c)
                {
                    // Unary minus needs to bind stronger than multiply to make '-2 * 3' work 
                    case '-':
                    case '+':
                        return 3;
                    // Not needs to bind stronger than logical and/or
                    case '!':
                        return 5;
                    default:
                        return -1;
                }
            }

            /// <summary>
            /// Decides whether a child operand must be wrapped in parentheses to print the same
            /// tree shape. Children that are not operators never need them. Otherwise the child is
            /// wrapped when the parent's priority is at least the child's: a*(b+c) gets them
            /// because 4 &gt;= 3, and (a*b)+c does not because 3 &lt; 4.
            /// </summary>
            private bool needParen(Node subExpr, bool left)
            {
                int priority = opPriority(this.type);
                // The starting value 10 and the placeholder Lt are overwritten for Binop children.
                // For unary children subOp stays Lt, which never matches the associative or
                // subtraction shortcuts below.
                int subPriority = 10;
                Binop.Type subOp = Type.Lt;
                if (subExpr is Binop bop)
                {
                    subPriority = opPriority(bop.type);
                    subOp = bop.type;
                }
                else if (subExpr is UnaryOp uop)
                {
                    subPriority = unaryOpPriority(uop.Operation);
                }
                else 
                    return false;

                switch (this.type)
                {
                    case Type.Add:
                    case Type.Mul:
                    case Type.And:
                    case Type.Or:
                        // The same associative operator needs no parentheses on either side. Both
                        // (a+b)+c and a+(b+c) print as a+b+c, which parses back as the left-nested
                        // form with the same value.
                        if (priority == subPriority && subOp == this.type)
                            return false;
                        break;
                    case Type.Sub:
                        // nuance: (a-b)-c == a-b-c, but a-(b-c) != a-b-c
                        if (left)
                        {
                            if (subOp == Type.Sub || subOp == Type.Add)
                                return false;
                        }
                        break;
                    default:
                        break;
                }

                return priority >= subPriority;
            }

            public override string ToString()
            {
                switch (this.type)
                {
                    case Expression.Binop.Type.Min:
                        return "min(" + this.a.ToString() + "," + this.b.ToString() + ")";
                    case Expression.Binop.Type.Max:
                        return "max(" + this.a.ToString() + "," + this.b.ToString() + ")";
                    default:
                        // The operator symbol is appended to the left part, so the result is left
                        // operand, symbol, right operand.
                        string left = this.needParen(this.a, true) ? "(" + this.a.ToString() + ")" + this.OpChar() : this.a.ToString() + this.OpChar();
                        string right = this.needParen(this.b, false) ? "(" + b.ToString() + ")" : this.b.ToString();
                        return left + right;
                }
            }
        }

        // For now here
        internal class InvokeHandle
        {
            public object o;
            public System.Reflection.MethodInfo method;
        }

        /// <summary>
        /// Holds one of '!', '+' or '-', as produced by ParseUnaryOp, applied to a single child
        /// node.
        /// </summary>
        public class UnaryOp : Expression.Node
        {
            private char op;
            private Expression.Node value;

            public char Operation => this.op;

            public Expression.Node Data => this.value;

            public UnaryOp(Expression.Node node, char c)
            {
                this.op = c;
                this.value = node;
            }

            public override T Traverse<T>(visit<T> visitor, Func<T, T, T> combine)
            {
                bool visitChildren = true;
                T obj = visitor(this, ref visitChildren);
                if (visitChildren)
                    obj = combine(obj, this.value.Traverse(visitor, combine));
                return obj;
            }

            /// <summary>
            /// Integers stay integers. Anything else goes through ToFloat, so a range bound that is
            /// itself a range draws a random value here.
            /// </summary>
            private Value NegateNumber(ref EvalExecContext c, Value v)
            {
                 if (v.type == Value.Type.Integer)
                    return new Value(-v.ToInt(ref c));
                return new Value(-v.ToFloat(ref c));
            }

            /// <summary>
            /// '+' returns its operand unchanged, whatever the type. '!' gives 1 when the operand
            /// is false and 0 otherwise. '-' negates integers directly and floats and objects
            /// through ToFloat. For a range it negates both bounds and swaps them, so R(1,3)
            /// becomes R(-3,-1).
            /// </summary>
            public override Expression.Value Eval(ref EvalExecContext c)
            {
                Expression.Value v = this.value.Eval(ref c);
                if (op == '+')
                    return v;
                if (op == '!')
                    return new Expression.Value(v.ToBool() ? 0 : 1);
                if (v.type == Expression.Value.Type.Integer)
                {
                    long iv = v.ToInt(ref c);
                    if (op == '-')
                        return new Expression.Value(-iv);
                }
                else if (v.type == Expression.Value.Type.Range)
                {
                    var r = v.ToRange(ref c);
                    if (op == '-')
                    {
                        r.low = NegateNumber(ref c, r.low);
                        r.high = NegateNumber(ref c, r.high);
                        Value tmp = r.low;
                        r.low = r.high;
                        r.high = tmp;
                        return Expression.Value.FromRange(r);
                    }
                }
                else
                {
                    float fv = v.ToFloat(ref c);
                    if (op == '-')
                        return new Expression.Value(-fv);
                }
                // Reached only when op is some character other than the three handled above.
                throw new System.ArgumentException($"Unsupported operator {op}");
            }

            public override string ToString()
            {
                // Simple operands print bare, as in -x or !f(1); anything else is wrapped, as in
                // -(a+b). A negated ConstInt 5 prints as "-5", which parses back as the constant
                // -5 rather than as a unary node.
                if (this.value is ConstFloat || this.value is ConstInt || this.value is VariableExpr || this.value is FuncExpr)
                    return $"{op}{this.value.ToString()}";
                return $"{op}({this.value.ToString()})";
            }
        }

        /// <summary>
        /// Dotted member access. Without a target, names[0] is a root variable and the later names
        /// walk its members. With a target node, as in (a).b or f(1).x, every name is a member of
        /// the evaluated target.
        /// </summary>
        public class VariableExpr : Expression.Node, System.IEquatable<VariableExpr>
        {
            private Expression.Node obj;
            private List<string> names;

            public Expression.Node TargetObj => this.obj;

            public List<string> Names => names;

            public VariableExpr(List<string> names)
            {
                this.obj = null;
                this.names = names;
            }

            public VariableExpr(Expression.Node obj, List<string> names)
            {
                this.obj = obj;
                this.names = names;
            }

            public bool Equals(VariableExpr other)
            {
                if (other == null) return false;
                return Expression.NodeRecursiveComparer.NodeEquals(this.obj, other.obj) && Expression.NameListEquals(this.names, other.names);
            }

            /// <summary>
            /// Evaluates the target first, if there is one, and then resolves the names starting
            /// from it. The literal null is recognised only when the joined names are exactly
            /// "null".
            /// </summary>
            public override Expression.Value Eval(ref EvalExecContext c)
            {
                object obj = null;
                bool subExprResolved = false;
                if (this.obj != null)
                {
                    Expression.Value from = this.obj.Eval(ref c);
                    obj = from.ToObject();
                    subExprResolved = true;
                }
                string vname = string.Join<string>(".", (IEnumerable<string>)this.names);
                if (vname == "null")
                    return Expression.Value.FromObj(null);
                // startAtRoot is false when a target was evaluated, so the lookup starts from the
                // target's object rather than from the context.
                object resolvedExpr = Expression.LookupVariable(ref c, this.names, true, obj, !subExprResolved);
                Expression.Value from1;
                try
                {
                    // Only root-started names are pushed. While an Expression stored under x is
                    // being evaluated, "x" is in the set, so a formula such as "x+1" stored in x
                    // makes the nested LookupVariable throw instead of recursing forever.
                    if (!subExprResolved)
                        c.variableStack.Add(vname);
                    switch (resolvedExpr)
                    {
                        // An Expression-valued variable is evaluated with the same execution
                        // context, so names inside the stored formula resolve against the caller's
                        // variables at the time of the call.
                        case Expression expression:
                            if (expression.Root == null)
                                throw new ArgumentException("Variable '" + vname + "' is null expression");
                            from1 = expression.Root.Eval(ref c);
                            break;
                        case float f:
                            from1 = new Expression.Value(f);
                            break;
                        case double d:
                            from1 = new Expression.Value((float)d);
                            break;
                        case int i:
                            from1 = new Expression.Value((long)i);
                            break;
                        case long l:
                            from1 = new Expression.Value(l);
                            break;
                        // A bool becomes integer 1 or 0, so it works both in arithmetic and in
                        // ToBool.
                        case bool flag:
                            from1 = new Expression.Value(flag ? 1 : 0);
                            break;
                        case null:
                            from1 = Expression.Value.FromObj(null);
                            break;
                        default:
                            // Non-primitive results, such as strings, enums, class instances,
                            // delegates and MethodInfo objects, are wrapped as Object. Primitive
                            // types without a case above, such as short, byte, char or uint,
                            // throw.
                            if (!resolvedExpr.GetType().IsPrimitive)
                            {
                                from1 = Expression.Value.FromObj(resolvedExpr);
                                break;
                            }
                            throw new System.ArgumentException("Unsupported value type '" + resolvedExpr.GetType().Name + "' for expression '" + vname + "'");
                    }
                }
                finally
                {
                    // Runs even when evaluation throws, so a failed lookup does not leave its name
                    // in the set to block later lookups that share the same context.
                    if (!subExprResolved)
                        c.variableStack.Remove(vname);
                }

                return from1;
            }

            public override string ToString()
            {
                return this.obj == null ? string.Join<string>(".", (IEnumerable<string>)this.names) : this.obj.ToString() + "." + string.Join<string>(".", (IEnumerable<string>)this.names);
            }
        }

        /// <summary>
        /// Call node. Evaluating func must yield a Delegate, a MethodInfo or an InvokeHandle; the
        /// argument nodes are then converted to match that target's parameter list.
        /// </summary>
        public class FuncExpr : Expression.Node, System.IEquatable<FuncExpr>
        {
            private Expression.Node func;
            private List<Expression.Node> args;

            public Expression.Node Function => this.func;

            public List<Expression.Node> Args => this.args;

            public FuncExpr(Expression.Node func, List<Expression.Node> args)
            {
                this.func = func;
                this.args = args;
            }

            public override T Traverse<T>(visit<T> visitor, Func<T, T, T> combine)
            {
                bool visitChildren = true;
                T obj = visitor(this, ref visitChildren);
                if (visitChildren)
                {
                    obj = combine(obj, this.func.Traverse(visitor, combine));
                    foreach (Expression.Node arg in this.args)
                        obj = combine(obj, arg.Traverse(visitor, combine));
                }
                return obj;
            }

            public bool Equals(FuncExpr other)
            {
                if (other == null)
                    return false;
                if (this.args.Count != other.args.Count)
                    return false;
                if (!NodeRecursiveComparer.NodeEquals(this.func, other.func))
                    return false;
                for (int index = 0; index < this.args.Count; ++index)
                {
                    if (!NodeRecursiveComparer.NodeEquals(this.args[index], other.args[index]))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Closes an open generic method by inferring each type parameter from the runtime
            /// types of the evaluated arguments, and stops as soon as every slot is filled. It
            /// evaluates args[p.Position] again, apart from GetArgs. An integer argument has
            /// runtime type long, so T is inferred as long.
            /// </summary>
            private System.Reflection.MethodInfo MapGenericMethod(System.Reflection.MethodInfo method, ref EvalExecContext c)
            {
                if (!method.IsGenericMethod)
                    return method;

                var typeParams = method.GetGenericArguments();
                var outt = new Type[typeParams.Length];
                foreach (var p in method.GetParameters())
                {
                    if (!outt.Contains(null))
                        break;
                    Type paramType = p.ParameterType;
                    var argVal = args[p.Position].Eval(ref c);
                    Type valType = argVal.ToObject().GetType();
                    MapGenericArguments(paramType, valType, typeParams, outt);
                }
                return method.MakeGenericMethod(outt);
            }

            /// <summary>
            /// A parameter such as List&lt;T&gt; must meet a value of the same generic definition;
            /// matching type arguments are then unified recursively, so List&lt;int&gt; maps T to
            /// int. A bare type parameter is matched by identity against the method's generic
            /// arguments. A parameter that is generic but meets a non-generic or differently
            /// defined value throws.
            /// </summary>
            private void MapGenericArguments(System.Type parameterType, System.Type valueType, Type[] methodGenericArguments, Type[] mappedGenericArguments)
            {
                if (!parameterType.ContainsGenericParameters)
                    return;

                if (parameterType.IsGenericType)
                {
                    if (valueType.IsGenericType)
                    {
                        var parameterGenerycType = parameterType.GetGenericTypeDefinition();
                        var valueGenericType = valueType.GetGenericTypeDefinition();
                        if(parameterGenerycType == valueGenericType)
                        {
                            var parameterTypeArgument = parameterType.GetGenericArguments();
                            var valueTypeArgument = valueType.GetGenericArguments();

                            for (int i = 0; i < parameterTypeArgument.Length; i++)
                            {
                                if (!mappedGenericArguments.Contains(null))
                                    break;
                                if (parameterTypeArgument[i].ContainsGenericParameters)
                                    MapGenericArguments(parameterTypeArgument[i], valueTypeArgument[i], methodGenericArguments, mappedGenericArguments);
                            }
                        }
                        else
                            throw new System.ArgumentException("Can't call " + this.func.ToString() + ", argument type mismatch.");
                    }
                    else
                        throw new System.ArgumentException("Can't call " + this.func.ToString() + ", argument type mismatch.");
                }
                else
                {
                    for (int i = 0; i < methodGenericArguments.Length; i++)
                    {
                        if (methodGenericArguments[i] == parameterType)
                        {
                            mappedGenericArguments[i] = valueType;
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the object array for one invocation. pi walks the signature and ai walks the
            /// script arguments separately, because implicit parameters consume no script argument.
            /// Each parameter is filled from, in order, an ImplicitArg value, the next script
            /// argument, or its default value; otherwise the call throws. Every script argument
            /// must be used.
            /// </summary>
            private object[] GetArgs(ParameterInfo[] paramSignature, ref EvalExecContext c)
            {
                var rargs = new object[paramSignature.Length];
                int ai = 0;
                for (int pi = 0; pi < paramSignature.Length; pi++)
                {
                    // Only a parameter of exactly type Expression receives the unevaluated
                    // argument node, wrapped in a new Expression, so the called method decides
                    // whether and when to evaluate it.
                    bool argIsExpr = paramSignature[pi].ParameterType == typeof(Expression);
                    Expression.Value val;

                    object[] implicitAttrs = paramSignature[pi].GetCustomAttributes(typeof(ImplicitArg), false);
                    if (implicitAttrs != null && implicitAttrs.Length > 0)
                    {
                        object implicitArg = c.context.builtins.GetDefaultValue(c.context, paramSignature[pi].Name, paramSignature[pi].ParameterType);
                        if (implicitArg == null) 
                            throw new System.ArgumentException("Can't call " + this.func.ToString() + " implicit arg " + paramSignature[pi].Name + " not available in current context.");
                        val = ProcessFuncResult(implicitArg);
                    }
                    else if (ai < args.Count)
                    {
                        if (argIsExpr)
                        {
                            // The argument node is wrapped without being evaluated, so an argument
                            // that the callee never evaluates is never evaluated at all.
                            val = Expression.Value.FromObj(new Expression(args[ai]));
                        }
                        else
                        {
                            val = args[ai].Eval(ref c);
                        }
                        ai++;
                    }
                    else if (paramSignature[pi].HasDefaultValue)
                    {
                        val = ProcessFuncResult(paramSignature[pi].DefaultValue);
                    }
                    else
                        throw new System.ArgumentException("Can't call " + this.func.ToString() + " argument count mismatch.");
                    // Numeric parameters are narrowed from ToInt or ToFloat, so a double receives
                    // only float precision. Enums parse the value's text, so a string member name
                    // or a number such as 2 both work. A generic parameter such as T has TypeCode
                    // Object and receives the raw payload.
                    switch (System.Type.GetTypeCode(paramSignature[pi].ParameterType))
                    {
                        case TypeCode.Int16:
                                rargs[pi] = (short)val.ToInt(ref c);
                                break;
                        case TypeCode.UInt16:
                                rargs[pi] = (ushort)val.ToInt(ref c);
                                break;
                        case TypeCode.Int32:
                                rargs[pi] = (int)val.ToInt(ref c);
                                break;
                        case TypeCode.UInt32:
                                rargs[pi] = (uint)val.ToInt(ref c);
                                break;
                        case TypeCode.Int64:
                                rargs[pi] = (long)val.ToInt(ref c);
                                break;
                        case TypeCode.UInt64:
                                rargs[pi] = (ulong)val.ToInt(ref c);
                                break;
                        case TypeCode.Single:
                                rargs[pi] = (float)val.ToFloat(ref c);
                                break;
                        case TypeCode.Double:
                                rargs[pi] = (double)val.ToFloat(ref c);
                                break;
                        case TypeCode.Boolean:
                            rargs[pi] = (bool)val.ToBool();
                            break;
                        default:
                            {
                                var t = paramSignature[pi].ParameterType;
                                if (t.IsEnum)
                                    rargs[pi] = System.Enum.Parse(t, $"{val.ToObject()}");
                                else
                                    rargs[pi] = val.ToObject();
                            }
                            break;
                    }
                }
                if (ai != args.Count)
                {
                    // For example, calling a one-parameter method as f(1,2) uses one argument and
                    // throws with "Used 1 instead of 2".
                    throw new System.ArgumentException($"Can't call {func.ToString()} argument count mismatch. Used {ai} instead of {args.Count}.");
                }
                return rargs;
            }

            /// <summary>
            /// Maps a CLR return value to a Value. int and long become Integer, float and double
            /// become Float (double narrowed), and bool becomes 1 or 0. Everything else becomes
            /// Object, including null from a void method and integer types such as short.
            /// </summary>
            internal static Expression.Value ProcessFuncResult(object res)
            {
                switch (res)
                {
                    case int a:
                        return new Expression.Value((long)a);
                    case long n:
                        return new Expression.Value(n);
                    case float f:
                        return new Expression.Value(f);
                    case double d:
                        return new Expression.Value((float)d);
                    case bool b:
                        return new Expression.Value(b ? 1 : 0);
                    default:
                        return Expression.Value.FromObj(res);
                }
            }

            /// <summary>
            /// Delegates are checked first, then bare MethodInfo objects, then InvokeHandle; any
            /// other callee throws "not a function".
            /// </summary>
            public override Expression.Value Eval(ref EvalExecContext c)
            {
                Expression.Value val = this.func.Eval(ref c);
                object funcInstance = val.ToObject();

                System.Delegate fdel = funcInstance as System.Delegate;
                if (fdel != null)
                {
                    // The delegate's own Invoke method supplies the parameter list, so ImplicitArg
                    // attributes and default values declared on the delegate type take effect.
                    var minfo = funcInstance.GetType().GetMethod("Invoke");
                    if (minfo == null)
                        throw new System.ArgumentException("Can't call " + this.func.ToString() + " unsupported function kind.");
                    minfo.GetParameters();
                    object[] rargs = GetArgs(minfo.GetParameters(), ref c);
                    var res = fdel.DynamicInvoke(rargs);
                    return ProcessFuncResult(res);
                }

                System.Reflection.MethodInfo minfos = funcInstance as System.Reflection.MethodInfo;
                if (minfos != null)
                {
                    System.Reflection.ParameterInfo[] pis = minfos.GetParameters();
                    object[] rargs = GetArgs(pis, ref c);
                    minfos = MapGenericMethod(minfos, ref c);
                    // A bare MethodInfo is invoked with a null target, which works for static
                    // methods.
                    var res = minfos.Invoke(null, rargs);
                    return ProcessFuncResult(res);
                }

                InvokeHandle ih = funcInstance as InvokeHandle;
                if (ih != null)
                {
                    System.Reflection.ParameterInfo[] pis = ih.method.GetParameters();
                    object[] rargs = GetArgs(pis, ref c);
                    // The closed generic method replaces the one held by the handle before the
                    // call.
                    ih.method = MapGenericMethod(ih.method, ref c);
                    var res = ih.method.Invoke(ih.o, rargs);
                    return ProcessFuncResult(res);
                }

                throw new System.ArgumentException("Can't call " + this.func.ToString() + " not a function.");
            }

            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(func.ToString());
                sb.Append('(');
                bool first = true;
                foreach (var arg in args)
                {
                    if (!first)
                        sb.Append(',');
                    first = false;
                    sb.Append(arg.ToString());
                }
                sb.Append(')');
                return sb.ToString();
            }
        }

        /// <summary>
        /// Node for the builtins that survive parsing as calls: R and CHOOSE. The other table
        /// entries are rewritten by HandleBuiltin into other nodes, so any other name reaching Eval
        /// throws.
        /// </summary>
        public class BuiltinFuncExpr : Expression.Node, System.IEquatable<BuiltinFuncExpr>
        {
            private string func;
            private List<Expression.Node> args;

            /// <summary>
            /// Maps each builtin name to its exact argument count, which HandleBuiltin enforces at
            /// parse time; for example, R(1) fails to parse. EXPR is not listed and checks its own
            /// count.
            /// </summary>
            public static readonly Dictionary<string, int> BUILTIN_FUNCTIONS = new Dictionary<string, int>
            {
                { "R", 2 },
                { "min", 2 },
                { "max", 2 },
                { "strings", 1 },
                { "CHOOSE", 3 }
            };

            public string Function => func;

            public List<Expression.Node> Args => args;

            public BuiltinFuncExpr(string func, List<Expression.Node> args)
            {
                this.func = func;
                this.args = args;
            }

            public override T Traverse<T>(visit<T> visitor, Func<T, T, T> combine)
            {
                bool visitChildren = true;
                T obj = visitor(this, ref visitChildren);
                if (visitChildren)
                {
                    foreach (Expression.Node arg in this.args)
                        obj = combine(obj, arg.Traverse(visitor, combine));
                }
                return obj;
            }

            public bool Equals(BuiltinFuncExpr other)
            {
                if (other == null)
                    return false;
                if (this.args.Count != other.args.Count)
                    return false;
                if (this.func != other.func)
                    return false;
                for (int index = 0; index < this.args.Count; ++index)
                {
                    if (!NodeRecursiveComparer.NodeEquals(this.args[index], other.args[index]))
                        return false;
                }
                return true;
            }

            public override Expression.Value Eval(ref EvalExecContext c)
            {
                switch (func)
                {
                    // Both bounds are evaluated now, but the range is neither ordered nor drawn
                    // until something converts it to a number.
                    case "R":
                        {
                            Expression.Value low = this.args[0].Eval(ref c);
                            Expression.Value high = this.args[1].Eval(ref c);
                            Expression.Range range = new Expression.Range()
                            {
                                low = low,
                                high = high
                            };
                            return Expression.Value.FromRange(range);
                        }
                    case "CHOOSE":
                        Expression.Value cond = this.args[0].Eval(ref c);
                        // Only the chosen branch is evaluated, so CHOOSE(x > 0, 10, f()) never
                        // calls f when x is positive.
                        return (cond.ToBool() ? this.args[1] : this.args[2]).Eval(ref c);
                    default:
                        throw new System.ArgumentException("Can't call builtin '" + this.func + "' unknown builtin function.");
                }
            }

            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(func);
                sb.Append('(');
                bool first = true;
                foreach (var arg in args)
                {
                    if (!first)
                        sb.Append(',');
                    first = false;
                    sb.Append(arg.ToString());
                }
                sb.Append(')');
                return sb.ToString();
            }
        }

        /// <summary>
        /// EXPR(x) yields its argument as data rather than evaluating it.
        /// </summary>
        public class ExprExpr : Expression.Node, System.IEquatable<ExprExpr>
        {
            private Expression.Node expr;

            public const string BUILTIN_NAME = "EXPR";

            public ExprExpr(Expression.Node content)
            {
                this.expr = content;
            }

            public override T Traverse<T>(visit<T> visitor, Func<T, T, T> combine)
            {
                // Unlike the other nodes, the flag starts false, so the wrapped subtree is visited
                // only when the visitor explicitly sets visitChildren to true.
                bool visitChildren = false;
                T obj = visitor(this, ref visitChildren);
                if (visitChildren)
                    obj = combine(obj, this.expr.Traverse(visitor, combine));
                return obj;
            }

            public bool Equals(ExprExpr other)
            {
                if (other == null)
                    return false;
                return NodeRecursiveComparer.NodeEquals(this.expr, other.expr);
            }

            public override Expression.Value Eval(ref EvalExecContext c)
            {
                // Returns the raw Node object as an Object value; the node is not wrapped in an
                // Expression.
                return Expression.Value.FromObj(this.expr);
            }

            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append(BUILTIN_NAME);
                sb.Append('(');
                sb.Append(expr.ToString());
                sb.Append(')');
                return sb.ToString();
            }
        }

        /// <summary>
        /// Structural equality of trees, so a parsed text can be compared with a built tree.
        /// </summary>
        public class NodeRecursiveComparer : IEqualityComparer<Node>
        {
            public static bool NodeEquals(Node x, Node y)
            {
                // Two nulls are equal, and a null against a non-null is not.
                if ((x == null) != (y == null)) return false;
                if (x == null) return true;
                if (x == y) return true;
                switch (x)
                {
                    // Operator nodes are equal when their operator and both children match
                    // recursively. A mismatch breaks out of the switch and reaches the final
                    // false.
                    case Binop bx when y is Binop by:
                        if (bx.ExpressionType == by.ExpressionType && NodeEquals(bx.left, by.left))
                            return NodeEquals(bx.right, by.right);
                        break;
                    case UnaryOp ux when y is UnaryOp uy:
                        if (ux.Operation == uy.Operation)
                            return NodeEquals(ux.Data, uy.Data);
                        break;
                    case ConstInt cx when y is ConstInt cy:
                        return cx.Value == cy.Value;
                    case ConstFloat cx when y is ConstFloat cy:
                        // Float constants compare exactly here; the FLOATING_EQ tolerance does not
                        // apply.
                        return cx.Value == cy.Value;
                    case ConstString cx when y is ConstString cy:
                        return cx.Value == cy.Value;
                    case ConstObj cx when y is ConstObj cy:
                        return cx.Equals(cy);
                    case VariableExpr vx when y is VariableExpr vy:
                        return vx.Equals(vy);
                    case FuncExpr fx when y is FuncExpr fy:
                        return fx.Equals(fy);
                    case BuiltinFuncExpr fx when y is BuiltinFuncExpr fy:
                        return fx.Equals(fy);
                    case ExprExpr ex when y is ExprExpr ey:
                        return ex.Equals(ey);
                }
                return false;
            }

            public bool Equals(Node x, Node y)
            {
                return NodeEquals(x, y);
            }

            public int GetHashCode(Node obj)
            {
                // The hash uses only the node's runtime type. Structurally equal nodes therefore
                // always share a hash, at the cost of putting all nodes of one kind in the same
                // bucket.
                return obj == null ? 0 : obj.GetType().GetHashCode();
            }
        }

        /// <summary>
        /// Both lists must be non-null; the names are compared ordinally, position by position.
        /// </summary>
        private static bool NameListEquals(List<string> a, List<string> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Cursor over the source text. peek and peek2 skip whitespace before reading, and return
        /// '\0' past the end, which every parse level treats as the end-of-input stop character.
        /// </summary>
        private class ParseContext
        {
            public string text;
            public int pos;

            /// <summary>
            /// Caches the last peekWord result. Each method that moves pos past text clears it;
            /// skipWS does not, but skipping whitespace cannot change the next word.
            /// </summary>
            private string wordPeekCache;

            public void skipWS()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            }
            public char peek()
            {
                skipWS();
                if (pos >= text.Length)
                    return (char)0;
                return text[pos];
            }

            /// <summary>
            /// Returns the character directly after the next non-whitespace one, with no whitespace
            /// skipped in between. This lets ParseUnaryOp tell "-5", a literal, from "- 5", a unary
            /// operator applied to 5.
            /// </summary>
            public char peek2()
            {
                skipWS();
                if (pos + 1 >= text.Length)
                    return (char)0;
                return text[pos + 1];
            }

            /// <summary>
            /// Returns the next non-whitespace character and advances past it. At the end it
            /// returns '\0' and leaves pos where it is.
            /// </summary>
            public char take()
            {
                invalidateWordCache();
                char c = peek();
                if (!done())
                    this.consume();
                return c;
            }

            /// <summary>
            /// Takes one character and throws unless it matches c. The reported position is pos -
            /// 1, which points at the character just taken.
            /// </summary>
            public void expect(char c)
            {
                char cc = this.take();
                if (cc == c)
                    return;
                if (cc == (char)0)
                    throw new System.ArgumentException($"Unexpected end of text at {pos - 1} while parsing '{text}'");
                throw new System.ArgumentException($"Unexpected symbol '{DebugChar(c)}' at {pos - 1} while parsing '{text}'");
            }

            public void consume()
            {
                this.pos++;
                invalidateWordCache();
            }

            public ParseContext(string text)
            {
                this.text = text;
                this.pos = 0;
            }

            public bool done()
            {
                return pos >= text.Length;
            }

            private void invalidateWordCache()
            {
                wordPeekCache = null;
            }

            /// <summary>
            /// A word is a run of letters, digits and underscores. The result is cached, so
            /// repeated checks such as the AND test in ParseLogicExpr do not rescan the text.
            /// </summary>
            public string peekWord()
            {
                if (wordPeekCache != null)
                    return wordPeekCache;
                skipWS();
                int p = pos;
                while (p < text.Length && (char.IsLetterOrDigit(text[p]) || text[p] == '_'))
                    p++;
                wordPeekCache = text.Substring(pos, p - pos);
                return wordPeekCache;
            }

            /// <summary>
            /// Returns an empty string when the next character cannot start a word;
            /// ParseFuncOrVariable turns that into an error for dotted names.
            /// </summary>
            public string word()
            {
                skipWS();
                int p = pos;
                while (p < text.Length && (char.IsLetterOrDigit(text[p]) || text[p] == '_'))
                    p++;
                string word = text.Substring(pos, p - pos);
                invalidateWordCache();
                pos = p;
                return word;
            }

            /// <summary>
            /// The opening quote decides the terminator, and there is no escaping, so 'say "hi"'
            /// reads as the text say "hi". Text that never closes makes expect throw at the end.
            /// </summary>
            public string readString()
            {
                char tok = this.take();
                int p = pos;
                while (p < text.Length && text[p] != tok)
                    p++;
                string val = text.Substring(pos, p - pos);
                invalidateWordCache();
                pos = p;
                this.expect(tok);
                return val;
            }

            /// <summary>
            /// '-' is accepted only right after an exponent mark, and '+' never is there. So "1E-5"
            /// reads whole, while "1E+5" stops after "1E".
            /// </summary>
            private static bool IsNumberChar(char c, bool lastWasE)
            {
                return (c >= '0' && c <= '9') || c == '.' || (c == '-' && lastWasE) || c == 'E' || c == 'e';
            }

            /// <summary>
            /// Accepts an optional leading sign, then digits, dots and exponent marks. The number
            /// counts as an integer only when no '.', 'E' or 'e' appears: "12" and "-3" are
            /// integers, while "2.5" and "1E5" are floats.
            /// </summary>
            public string readNumber(out bool integer)
            {
                skipWS();
                int p = pos;
                integer = true;
                bool lastWasE = false;
                if (p < text.Length && (text[p] == '-' || text[p] == '+'))
                    p++;
                while (p < text.Length && IsNumberChar(text[p], lastWasE))
                {
                    var c = text[p];
                    if (c < '0' || c > '9')
                        integer = false;
                    lastWasE = c == 'e' || c == 'E';
                    p++;
                }
                string str = text.Substring(pos, p - pos);
                invalidateWordCache();
                pos = p;
                return str;
            }
        }

        /// <summary>
        /// The tree itself is not serialized; XML stores only the text form through ExpressionText.
        /// </summary>
        [XmlIgnore]
        private Expression.Node root;

        [XmlIgnore]
        public Expression.Node Root
        {
            get
            {
                return this.root;
            }
        }

        /// <summary>
        /// Needed by XmlSerializer. root stays null until ExpressionText is assigned.
        /// </summary>
        public Expression()
        {
        }

        public override string ToString()
        {
            return this.root != null ? this.root.ToString() : base.ToString();
        }

        /// <summary>
        /// Parses the literal with the invariant culture. A malformed literal, such as a lone "."
        /// or "1E", is rethrown as a FormatException that names the literal, its start position and
        /// the whole text. Out-of-range values raise the OverflowException from long.Parse or
        /// float.Parse, which is not wrapped.
        /// </summary>
        private static Expression.Node ParseNumber(ParseContext inp)
        {
            bool integer;
            int p = inp.pos;
            var numStr = inp.readNumber(out integer);
            try
            {
                if (integer)
                    return new Expression.ConstInt(long.Parse(numStr, CultureInfo.InvariantCulture));
                return new Expression.ConstFloat(float.Parse(numStr, CultureInfo.InvariantCulture));
            }
            catch (System.FormatException e)
            {
                throw new System.FormatException(string.Format("Bad number format '{0}' at {1} in expression '{2}'. {3}", numStr, p, inp.text, e.Message), e);
            }
        }

        /// <summary>
        /// Called once a call's arguments are parsed. It returns a replacement node for builtin
        /// names, or null so that the caller builds an ordinary FuncExpr. Only single-name callees
        /// are considered, and names match case-sensitively, so Min(1,2) is an ordinary call.
        /// </summary>
        private static Expression.Node HandleBuiltin(Expression.VariableExpr func, List<Expression.Node> args, ParseContext inp)
        {
            if (func.Names.Count != 1)
                return null;
            string funcName = func.Names[0];
            bool isBuiltin = false;
            if (Expression.BuiltinFuncExpr.BUILTIN_FUNCTIONS.TryGetValue(funcName, out int count))
            {
                // The arity check runs before the switch, so min(1) fails here rather than by
                // indexing a missing argument.
                if (args.Count != count)
                    throw new System.ArgumentException(string.Format("Builtin function {0} expects {1} arguments at {2},", funcName, count, inp.pos) + "in epxression '" + inp.text + "'");
                isBuiltin = true;
            }
            switch (funcName)
            {
                case "EXPR":
                    if (args.Count == 1)
                        return new Expression.ExprExpr(args[0]);
                    throw new System.ArgumentException(string.Format("Expression expression EXPR() requires value at {0},", inp.pos) + "in epxression '" + inp.text + "'");
                case "min":
                    return new Expression.Binop(args[0], args[1], Expression.Binop.Type.Min);
                case "max":
                    return new Expression.Binop(args[0], args[1], Expression.Binop.Type.Max);
                case "strings":
                    // strings() needs a literal string argument. It is split on commas once, at
                    // parse time, so strings('a,b') becomes a constant array of two entries.
                    if (args[0] is Expression.ConstString conststr)
                        return new Expression.ConstObj(conststr.Value.Split(",", System.StringSplitOptions.None));
                    throw new System.ArgumentException(string.Format("Expression strings() requires string {0},", inp.pos) + "in epxression '" + inp.text + "'");
                default:
                    if (isBuiltin)
                        return new BuiltinFuncExpr(funcName, args);
                    return null;
            }
        }

        /// <summary>
        /// Alternates dotted names and call suffixes from left to right. a.b(1).c(2) becomes
        /// VariableExpr [a,b], then FuncExpr, then VariableExpr with that call as target and names
        /// [c], then FuncExpr. Given a parenthesised prefix and no suffix, it returns the prefix
        /// unchanged.
        /// </summary>
        private static Expression.Node ParseFuncOrVariable(Expression.Node prefix, ParseContext inp)
        {
            var names = new List<string>();
            if (prefix == null)
                names.Add(inp.word());
            char c = inp.peek();
            while (true)
            {
                while (c == '.')
                {
                    inp.consume();
                    string subname = inp.word();
                    if (string.IsNullOrEmpty(subname))
                        throw new System.ArgumentException(string.Format("Expected identifier at {0},", inp.pos) + "in epxression '" + inp.text + "'");
                    names.Add(subname);
                    c = inp.peek();
                }
                if (names.Count > 0)
                {
                    prefix = new Expression.VariableExpr(prefix, names);
                    // Setting names to null ends this group of dotted names; a later dot starts a
                    // new list, whose VariableExpr takes the current node as its target.
                    names = null;
                }
                while (c == '(')
                {
                    inp.consume();
                    var args = new List<Expression.Node>();
                    c = inp.peek();
                    if (c != ')')
                    {
                        while (true)
                        {
                            // Each argument is a full expression, so calls accept logic and
                            // comparisons, as in f(a < b, c || d).
                            args.Add(ParseLogicExpr(inp));
                            c = inp.peek();
                            if (c == ',')
                                inp.consume();
                            else
                                break;
                        }
                    }
                    inp.expect(')');
                    Expression.Node resExpr = null;
                    // A builtin name is recognised only when the callee is a variable node; the
                    // callee of a call result is always wrapped in FuncExpr.
                    if (prefix is Expression.VariableExpr ve)
                        resExpr = HandleBuiltin(ve, args, inp);
                    if (resExpr == null)
                        resExpr = new Expression.FuncExpr(prefix, args);
                    prefix = resExpr;
                    c = inp.peek();
                }
                if (c != '.')
                    break;
                names = new List<string>();
            }
            return prefix;
        }

        /// <summary>
        /// A parenthesised group can take suffixes, so (a).b and (f)(1) both parse. Identifiers
        /// must start with a letter, so _x is rejected here.
        /// </summary>
        private static Expression.Node ParseAtom(ParseContext inp)
        {
            char c = inp.peek();
            switch (c)
            {
                case '(':
                    inp.expect('(');
                    Expression.Node n = ParseLogicExpr(inp);
                    inp.expect(')');
                    return ParseFuncOrVariable(n, inp);
                case '"':
                case '\'':
                    return new Expression.ConstString(inp.readString());
                default:
                    // A sign starts a number literal here, which is how ParseUnaryOp passes on
                    // "-5".
                    if (c >= '0' && c <= '9' || c == '-' || c == '+')
                        return ParseNumber(inp);
                    if (char.IsLetter(c))
                        return ParseFuncOrVariable(null, inp);
                    throw new System.ArgumentException($"Unexpected symbol '{DebugChar(c)}' at {inp.pos}," + "exptected number, variable or () while parsing '" + inp.text + "'");
            }
        }

        /// <summary>
        /// The operand of '!' or a sign is a single atom, so !a == b parses as (!a) == b, and -a*b
        /// as (-a)*b. A sign directly followed by a digit is left to the number reader, so -2
        /// becomes ConstInt(-2), while -x becomes a UnaryOp.
        /// </summary>
        private static Expression.Node ParseUnaryOp(ParseContext inp)
        {
            char c = inp.peek();
            switch (c)
            {
                case '!':
                    inp.consume();
                    Expression.Node n = ParseAtom(inp);
                    return new Expression.UnaryOp(n, c);
                case '+':
                case '-':
                    char c2 = inp.peek2();
                    if (c2 >= '0' && c2 <= '9')
                        return ParseAtom(inp);
                    inp.consume();
                    Expression.Node n2 = ParseAtom(inp);
                    return new Expression.UnaryOp(n2, c);
                default:
                    return ParseAtom(inp);
            }
        }

        /// <summary>
        /// Loops so that the operators associate to the left: a/b*c builds (a/b)*c.
        /// </summary>
        private static Expression.Node ParseMulDivExpr(ParseContext inp)
        {
            Expression.Node a = Expression.ParseUnaryOp(inp);
            while (true)
            {
                char c = inp.peek();
                switch (c)
                {
                    case '*':
                    case '%':
                    case '/':
                        inp.consume();
                        Expression.Binop.Type eop = Expression.Binop.Type.Mul;
                        if (c == '*')
                            eop = Expression.Binop.Type.Mul;
                        else if (c == '/')
                            eop = Expression.Binop.Type.Div;
                        else if (c == '%')
                            eop = Expression.Binop.Type.Mod;
                        Expression.Node a2 = Expression.ParseUnaryOp(inp);
                        a = new Expression.Binop(a, a2, eop);
                        break;
                    // These are the characters that start constructs owned by outer levels,
                    // including '\0' for end of text and 'A' for the AND keyword. Anything else,
                    // such as a stray identifier after an operand, fails here.
                    case char.MinValue:
                    case '!':
                    case '&':
                    case ')':
                    case '+':
                    case ',':
                    case '-':
                    case '<':
                    case '=':
                    case '>':
                    case 'A':
                    case '|':
                        return a;
                    default:
                        throw new System.ArgumentException(string.Format("Unexpected symbol '{0}' at {1} while parsing '{2}'", Expression.DebugChar(c), inp.pos, inp.text));
                }
            }
        }

        /// <summary>
        /// Left-associative like the level below, so 1-2-3 builds (1-2)-3 and yields -4.
        /// </summary>
        private static Expression.Node ParseAddSubExpr(ParseContext inp)
        {
            Expression.Node a = Expression.ParseMulDivExpr(inp);
            while (true)
            {
                char c = inp.peek();
                switch (c)
                {
                    case '+':
                    case '-':
                        inp.consume();
                        Expression.Binop.Type eop = c == '-' ? Expression.Binop.Type.Sub : Expression.Binop.Type.Add;
                        Expression.Node a2 = Expression.ParseMulDivExpr(inp);
                        a = new Expression.Binop(a, a2, eop);
                        break;
                    case char.MinValue:
                    case '!':
                    case '&':
                    case ')':
                    case ',':
                    case '<':
                    case '=':
                    case '>':
                    case 'A':
                    case '|':
                        return a;
                    default:
                        throw new System.ArgumentException(string.Format("Unexpected symbol '{0}' at {1} while parsing '{2}'", Expression.DebugChar(c), inp.pos, inp.text));
                }
            }
        }

        /// <summary>
        /// Chains comparisons: a &lt; b &lt; c becomes (a&lt;b) &amp;&amp; (b&lt;c), and the b node
        /// is shared by both comparisons, so it is evaluated twice. Every operator in one chain
        /// must be the same, so a &lt; b &gt; c throws. Because peek skips whitespace, "&lt; =" is
        /// accepted as "&lt;=".
        /// </summary>
        private static Expression.Node ParseCompareExpr(ParseContext inp)
        {
            Expression.Node a1 = Expression.ParseAddSubExpr(inp);
            Expression.Binop chainRoot = null;
            Expression.Binop.Type cmpType = Expression.Binop.Type.Eq;
            while (true)
            {
                char c = inp.peek();
                switch (c)
                {
                    case '<':
                    case '>':
                        int startPos = inp.pos;
                        inp.consume();
                        Expression.Binop.Type cop = c == '<' ? Expression.Binop.Type.Lt : Expression.Binop.Type.Gt;
                        if (inp.peek() == '=')
                        {
                            inp.consume();
                            cop = cop == Expression.Binop.Type.Lt ? Expression.Binop.Type.Le : Expression.Binop.Type.Ge;
                        }
                        Expression.Node a2 = Expression.ParseAddSubExpr(inp);
                        Expression.Binop cmpNode = new Expression.Binop(a1, a2, cop);
                        // The next comparison in the chain starts from the current right operand.
                        a1 = a2;

                        // a < b and b < c
                        if (chainRoot == null)
                        {
                            cmpType = cop;
                            chainRoot = cmpNode; 
                        } 
                        else
                        {
                            if (cop != cmpType)
                                throw new System.ArgumentException($"Mixed comparison not allowed at {startPos} in expression '{inp.text}'");
                            chainRoot = new Expression.Binop(chainRoot, cmpNode, Expression.Binop.Type.And);
                        }
                        break;
                    case char.MinValue:
                    case '!':
                    case '&':
                    case ')':
                    case ',':
                    case '=':
                    case 'A':
                    case '|':
                        return chainRoot == null ? a1 : chainRoot;
                    default:
                        throw new System.ArgumentException(string.Format("Unexpected symbol '{0}' at {1} while parsing '{2}'", Expression.DebugChar(c), inp.pos, inp.text));
                }
            }
        }

        private static string DebugChar(char c)
        {
            return c == '\0' ? "\\0" : string.Format("{0}", c);
        }

        /// <summary>
        /// Unlike comparison chains, the left operand stays fixed: a == b == c becomes (a==b)
        /// &amp;&amp; (a==c). '!=' is allowed once and not after a preceding '=='; it returns at
        /// once, and a second '!=' right after it throws.
        /// </summary>
        private static Expression.Node ParseEqExpression(ParseContext inp)
        {
            Expression.Node a = Expression.ParseCompareExpr(inp);
            Expression.Binop chainRoot = null;
            while (true)
            {
                char c = inp.peek();
                switch (c)
                {
                    case '!':
                        inp.consume();
                        inp.expect('=');
                        if (chainRoot != null)
                            throw new System.ArgumentException("Can't mix '!=' with other equality operators while parsing '" + inp.text + "'");
                        Expression.Node a2 = Expression.ParseCompareExpr(inp);
                        if (inp.peek() == '!')
                            throw new System.ArgumentException("Can't chain '!=' operators while parsing '" + inp.text + "'");
                        return new Expression.Binop(a, a2, Expression.Binop.Type.InEq);
                    case '=':
                        inp.consume();
                        inp.expect('=');
                        Expression.Node a1 = Expression.ParseCompareExpr(inp);
                        Expression.Binop cmpNode = new Expression.Binop(a, a1, Expression.Binop.Type.Eq);
                        if (chainRoot == null)
                        {
                            chainRoot = cmpNode;
                            break;
                        }
                        chainRoot = new Expression.Binop(chainRoot, cmpNode, Expression.Binop.Type.And);
                        break;
                    case char.MinValue:
                    case '&':
                    case ')':
                    case ',':
                    case 'A':
                    case '|':
                        return chainRoot == null ? a : chainRoot;
                    default:
                        throw new System.ArgumentException(string.Format("Unexpected symbol '{0}' at {1} in expression '{2}'", Expression.DebugChar(c), inp.pos, inp.text));
                }
            }
        }

        /// <summary>
        /// '&amp;&amp;' and the word AND both build left-associative And nodes. '||' recurses on
        /// the rest of the text, so it binds weakest and nests to the right: a &amp;&amp; b || c
        /// &amp;&amp; d becomes (a&amp;&amp;b) || (c&amp;&amp;d). A single '&amp;' or '|' fails in
        /// expect.
        /// </summary>
        private static Expression.Node ParseLogicExpr(ParseContext inp)
        {
            Expression.Node a = Expression.ParseEqExpression(inp);
            while (true)
            {
                char c = inp.peek();
                switch (c)
                {
                    case char.MinValue:
                    case ')':
                    case ',':
                        return a;
                    case '&':
                    case '|':
                        inp.consume();
                        inp.expect(c);
                        if (c == '|')
                            return new Expression.Binop(a, Expression.ParseLogicExpr(inp), Expression.Binop.Type.Or);
                        Expression.Node a2 = Expression.ParseEqExpression(inp);
                        a = new Expression.Binop(a, a2, Expression.Binop.Type.And);
                        continue;
                    case 'A':
                        // AND counts only as a whole word, so a following word such as ANDX falls
                        // through to the error below.
                        if (inp.peekWord() == "AND")
                        {
                            inp.word();
                            Expression.Node a3 = Expression.ParseEqExpression(inp);
                            a = new Expression.Binop(a, a3, Expression.Binop.Type.And);
                            continue;
                        }
                        break;
                }
                // A letter in operator position is reported as a whole unexpected word, for
                // example an unsupported OR keyword.
                if (char.IsLetter(c))
                    throw new System.ArgumentException(string.Format("Unexpected token '{0}' at {1} in expression '{2}'", inp.peekWord(), inp.pos, inp.text));
                throw new System.ArgumentException(string.Format("Unexpected symbol '{0}' at {1} in expression '{2}'", Expression.DebugChar(c), inp.pos, inp.text));
            }
        }

        /// <summary>
        /// The whole text must be consumed. A stray closing ')' stops ParseLogicExpr early and
        /// triggers this error, and empty text already fails inside ParseAtom.
        /// </summary>
        private static Expression.Node ParseExpression(string text)
        {
            ParseContext inp = new ParseContext(text);
            Expression.Node expr = Expression.ParseLogicExpr(inp);
            if (!inp.done())
                throw new System.ArgumentException(string.Format("Expected expression to end at position {0} in expression {1}'", inp.pos, text));
            return expr;
        }

        /// <summary>
        /// The getter prints the tree, or '' when root is null, which parses back as an empty
        /// string constant. The setter parses first and assigns afterwards, so a parse error leaves
        /// the previous root in place.
        /// </summary>
        [XmlText]
        public string ExpressionText
        {
            get
            {
                return this.root != null ? this.root.ToString() : "''";
            }
            set
            {
                this.root = Expression.ParseExpression(value);
            }
        }

        public Expression(string value)
        {
            this.ExpressionText = value;
        }

        public Expression(int value)
        {
            this.root = new Expression.ConstInt((long)value);
        }

        public Expression(long value)
        {
            this.root = new Expression.ConstInt(value);
        }

        public Expression(Expression.Node value)
        {
            this.root = value;
        }

        /// <summary>
        /// The copy shares the same node tree. The Modify methods wrap a root in new nodes and
        /// reassign only their own instance's root, so changing one copy does not change the other.
        /// </summary>
        public Expression Copy()
        {
            return new Expression()
            {
                root = this.root
            };
        }

        /// <summary>
        /// A null addend is ignored, and a null root simply becomes the addend.
        /// </summary>
        public void ModifyAddExpr(Expression.Node b)
        {
            if (b == null)
                return;
            if (this.root == null)
            {
                this.root = b;
            }
            else
            {
                this.root = new Expression.Binop(this.root, b, Expression.Binop.Type.Add);
            }
        }

        public void ModifyAdd(long value)
        {
            this.ModifyAddExpr(new Expression.ConstInt(value));
        }

        /// <summary>
        /// Builds max(0, value + root), so the result cannot drop below zero. A root of 3 with
        /// value -5 gives max(0, -2), which is 0; a null root gives max(0, value).
        /// </summary>
        public void ModifyAddPos(long value)
        {
            if (this.root == null)
                this.root = new Expression.Binop(new Expression.ConstInt(0L), new Expression.ConstInt(value), Expression.Binop.Type.Max);
            else
                this.root = new Expression.Binop(new Expression.ConstInt(0L), new Expression.Binop(new Expression.ConstInt(value), this.root, Expression.Binop.Type.Add), Expression.Binop.Type.Max);
        }

        /// <summary>
        /// A null root stays null, because there is no base to scale.
        /// </summary>
        public void ModifyMul(long value)
        {
            if (this.root == null)
                return;
            this.root = new Expression.Binop(this.root, new Expression.ConstInt(value), Expression.Binop.Type.Mul);
        }

        public void ModifyExtraPercent(long value)
        {
            if (this.root == null)
                return;
            // Builds (root * (100 + value)) / 100, multiplying before dividing to keep precision.
            // A root of 7 with value 50 gives 1050 / 100, which integer division truncates to 10.
            this.root = new Expression.Binop(new Expression.Binop(this.root, new Expression.ConstInt(100L + value), Expression.Binop.Type.Mul), new Expression.ConstInt(100L), Expression.Binop.Type.Div);
        }

        /// <summary>
        /// The execution context is passed back out so the caller's conversions, which may draw
        /// from a range, run against the same context. A null root yields a default Value.
        /// </summary>
        private Expression.Value EvalInternal(
          Expression.EvalContext data,
          out bool err,
          out Expression.EvalExecContext context)
        {
            err = false;
            if (this.root != null)
            {
                context = new Expression.EvalExecContext(data);
                return this.root.Eval(ref context);
            }
            err = false;
            context = new Expression.EvalExecContext(data);
            return new Expression.Value();
        }

        /// <summary>
        /// This overload catches nothing, so parse-time and evaluation exceptions reach the caller.
        /// </summary>
        public long Int(Expression.EvalContext data = null)
        {
            bool err;
            Expression.EvalExecContext c;
            Expression.Value v = this.EvalInternal(data, out err, out c);
            if (err)
                return 0;
            return v.ToInt(ref c);
        }

        public float EvalFloat(Expression.EvalContext data = null)
        {
            bool err;
            Expression.EvalExecContext c;
            Expression.Value v = this.EvalInternal(data, out err, out c);
            if (err)
                return 0.0f;
            return v.ToFloat(ref c);
        }

        /// <summary>
        /// Returns the raw payload, so an integer result comes back as a boxed long and a range as
        /// a Range struct.
        /// </summary>
        public object EvalObj(Expression.EvalContext data = null)
        {
            bool err;
            Expression.EvalExecContext c;
            Expression.Value v = this.EvalInternal(data, out err, out c);
            if (err)
                return 0;
            return v.ToObject();
        }

        /// <summary>
        /// Any exception during evaluation or conversion, including a range draw inside ToInt, is
        /// logged when enableWarnings is set, and errorValue is returned.
        /// </summary>
        public long Int(Expression.EvalContext data, long errorValue, bool enableWarnings = true)
        {
            try
            {
                bool err;
                Expression.EvalExecContext c;
                Expression.Value v = this.EvalInternal(data, out err, out c);
                if (err)
                    return errorValue;
                return v.ToInt(ref c);
            }
            catch (System.Exception ex)
            {
                if (enableWarnings)
                    UnityEngine.Debug.LogWarning(string.Format("Failed to eval expression '{0}' {1}", this.ToString(), ex));
                return errorValue;
            }
        }

        /// <summary>
        /// Warnings are off by default here, unlike the Int overload. A range result reads as false
        /// through ToBool.
        /// </summary>
        public bool EvalBool(Expression.EvalContext data, bool errorValue = false, bool enableWarnings = false)
        {
            try
            {
                bool err;
                Expression.EvalExecContext c;
                Expression.Value v = this.EvalInternal(data, out err, out c);
                if (err)
                    return errorValue;
                return v.ToBool();
            }
            catch (System.Exception ex)
            {
                if (enableWarnings)
                {
                    UnityEngine.Debug.LogWarning(("Error in expression '" + root?.ToString() + "'"));
                    UnityEngine.Debug.LogWarning(ex);
                }
                return errorValue;
            }
        }

        /// <summary>
        /// This overload logs every caught exception, with no switch to turn that off.
        /// </summary>
        public float EvalFloat(Expression.EvalContext data, float errorValue)
        {
            try
            {
                bool err;
                Expression.EvalExecContext c;
                Expression.Value v = this.EvalInternal(data, out err, out c);
                if (err)
                    return errorValue;
                return v.ToFloat(ref c);
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogWarning(ex);
                return errorValue;
            }
        }

        /// <summary>
        /// A scalar result becomes a range with equal bounds. Each bound goes through ToInt, so a
        /// bound that is itself a range is drawn. For example, "R(1,3)+2" evaluates to R(3,5) and
        /// returns {3,5}.
        /// </summary>
        public Expression.IntRange EvalIntRange(Expression.EvalContext data, Expression.IntRange errorValue, bool showWarning = true)
        {
            try
            {
                bool err;
                Expression.EvalExecContext c;
                Expression.Value v = this.EvalInternal(data, out err, out c);
                if (err)
                {
                    if (showWarning)
                        UnityEngine.Debug.LogWarning(("Failed to evalute expression '" + this.ToString() + "'"));
                    return errorValue;
                }
                Expression.Range range = v.ToRange(ref c);
                Expression.IntRange result;
                result.low = range.low.ToInt(ref c);
                result.high = range.high.ToInt(ref c);
                return result;
            }
            catch (System.Exception ex)
            {
                if (showWarning)
                    UnityEngine.Debug.LogWarning(ex);
                return errorValue;
            }
        }

        /// <summary>
        /// Accepts null and returns null, so callers can pass an optional context straight through.
        /// </summary>
        public static Expression.EvalContext CopyVars(Expression.EvalContext vars)
        {
            if (vars == null)
                return null;
            return vars.Copy();
        }

        /// <summary>
        /// Combines results with a non-short-circuit OR, so every node is visited and the result is
        /// true if any visitor call returned true. A null root returns false without calling the
        /// visitor.
        /// </summary>
        public bool Traverse(Expression.Node.visit<bool> visitor)
        {
            if (this.root == null)
                return false;
            return this.root.Traverse<bool>(visitor, (a, b) => a | b);
        }

        /// <summary>
        /// Plain pair of long bounds, filled from an evaluated range by EvalIntRange.
        /// </summary>
        public struct IntRange
        {
            public long low;
            public long high;

            /// <summary>
            /// Sentinel with both bounds at long.MinValue, for callers to pass as errorValue.
            /// </summary>
            public static readonly Expression.IntRange BAD_RANGE = new IntRange(long.MinValue, long.MinValue);
            public IntRange(long low, long high)
            {
                this.low = low;
                this.high = high;
            }

            public bool IsSingle()
            {
                return this.low == this.high;
            }

            public bool IsNumber(long value)
            {
                return this.low == value && this.high == value;
            }

            /// <summary>
            /// Clamps both bounds from below, so {-2,5}.Max(0) gives {0,5}.
            /// </summary>
            public Expression.IntRange Max(long floor)
            {
                Expression.IntRange intRange = this;
                intRange.low = Math.Max(intRange.low, floor);
                intRange.high = Math.Max(intRange.high, floor);
                return intRange;
            }

            public bool IsZero()
            {
                return this.low == 0L && this.high == 0L;
            }

            public string DisplayString()
            {
                return this.low != this.high ? string.Format("{0}-{1}", this.low, this.high) : string.Format("{0}", this.low);
            }

            /// <summary>
            /// ".." keeps negative bounds readable: {-3,-1} prints as "-3..-1" instead of "-3--1".
            /// </summary>
            public string DisplayStringAlt()
            {
                return this.low != this.high ? string.Format("{0}..{1}", this.low, this.high) : string.Format("{0}", this.low);
            }

            public override string ToString()
            {
                return string.Format("{{{0},{1}}}", this.low, this.high);
            }
        }

        /// <summary>
        /// Resolve is consulted by GetRootVariable for root names not found in the context's
        /// variables. GetDefaultValue supplies ImplicitArg parameters by name and type.
        /// </summary>
        public interface IBuiltinResolver
        {
            bool Resolve(Expression.EvalContext context, string name, out object result);
            object GetDefaultValue(Expression.EvalContext context, string name, Type type);
        }

        /// <summary>
        /// Dictionary entries take priority over the builtins resolver. A name stored with a null
        /// value still counts as found.
        /// </summary>
        private static bool GetRootVariable(ref EvalExecContext c, string name, out object output)
        {
                object output2 = null;
                output = null;
                if (c.context.variables != null)
                {
                        if (c.context.variables.TryGetValue(name, out output2))
                        {
                            output = output2;
                            return true;
                        }
                }
                if (c.context.builtins != null)
                {
                    if (c.context.builtins.Resolve(c.context, name, out output2))
                    {
                        output = output2;
                        return true;
                    }
                }
                return false;
        }

        /// <summary>
        /// Walks a dotted name from a root variable, or from rootOverride, through reflection. A
        /// null anywhere along the path returns null rather than throwing, so a.b.c with a.b null
        /// yields null. A property or field yields its value, and a method yields an InvokeHandle
        /// for FuncExpr to call.
        /// </summary>
        private static object LookupVariable(
            ref EvalExecContext c,
            List<string> names,
            bool readOnly = true,
            object rootOverride = null,
            bool startAtRoot = true)
        {
            string expr = string.Join(".", (IEnumerable<string>)names);
            // The joined name already being on variableStack means an Expression variable is being
            // evaluated inside itself, which would otherwise recurse without end.
            if (c.variableStack.Contains(expr))
                throw new System.ArgumentException("Recursive variable definition when resolving '" + expr + "'");
            object o = null;
            if (!startAtRoot)
            {
                o = rootOverride;
            }
            else
            {
                // Only the root name throws when it is missing; a missing later member throws
                // below with the type's name.
                if (!GetRootVariable(ref c, names[0], out o))
                    throw new System.ArgumentException("Variable '" + names[0] + "' not available");
            }
            for (int index = startAtRoot ? 1 : 0; index < names.Count; ++index)
            {
                if (o == null)
                    return null;
                var exprRecurse = o as Expression;
                if (exprRecurse != null)
                {
                    bool isParenMember = false;
                    // Names that are public members of Expression itself, such as Root or Int,
                    // stay on the Expression object. Any other name first evaluates the stored
                    // formula and continues on its result, so a variable holding a formula is
                    // transparent to member access.
                    MemberInfo[] members1 = typeof(Expression).GetMember(names[index]);
                    if (members1.Length != 0)
                        isParenMember = true;
                    if (!isParenMember)
                    {
                        o = exprRecurse.root.Eval(ref c).ToObject();
                        if (o == null)
                            return null;
                    }
                }

                Type type = o.GetType();
                // Type.GetMember without binding flags returns only public members of the runtime
                // type.
                MemberInfo[] members = type.GetMember(names[index]);
                MemberInfo overload = null;
                if (members == null || members.Length == 0)
                {
                    // Maybe a dict?
                    var dictIf = o as IMinimalDict<string, object>;
                    // The dictionary fallback applies only when the type has no public member with
                    // that name, so a key is reachable only if it does not clash with a member
                    // name.
                    if (dictIf != null && dictIf.TryGetValue(names[index], out object v))
                    {
                        o = v;
                    }
                    else
                        throw new System.ArgumentException("Member '" + names[index] + "' not available in type '" + type.Name + "', when processing expression '" + expr + "'");
                }
                else 
                { 
                    // With several members of one name, typically method overloads, the first one
                    // marked MethodPreference is chosen; without such a mark, the lookup throws.
                    if (members != null && members.Length > 1)
                    {
                        foreach (var m in members)
                        {
                            if (m.GetCustomAttribute(typeof(MethodPreference), false) != null)
                            {
                                overload = m;
                                break;
                            }
                        }
                        if (overload == null)
                            throw new System.ArgumentException($"Member '{names[index]}' overloads({members.Length}) not supported in type '{type.Name}', when processing expression '{expr}'");
                    }
                    MemberInfo member = overload != null ? overload : members[0];
                    // HasFlag accepts properties and fields. A method must match
                    // MemberTypes.Method exactly; other member kinds, such as events or nested
                    // types, throw.
                    if (member.MemberType.HasFlag(MemberTypes.Property))
                        o = ((PropertyInfo)member).GetValue(o);
                    else if (member.MemberType.HasFlag(MemberTypes.Field))
                        o = ((FieldInfo)member).GetValue(o);
                    else if (member.MemberType == MemberTypes.Method)
                    {
                        System.Reflection.MethodInfo method = (System.Reflection.MethodInfo)member;
                        // The handle keeps the object the method was found on, so a later call
                        // runs against that instance.
                        o = new InvokeHandle() { o = o, method = method};
                    }
                    else
                        throw new System.ArgumentException("Member '" + names[index] + "' not supported in type '" + type.Name + "', when processing expression '" + expr + "'");
                }
            }
            return o;
        }
    }
}
