/*
 * Base class for content validators. It holds a level that sets how deep checks go, a reporter
 * that receives findings, and a static type checker for expressions embedded in content.
 * ValidateExprBasic walks an expression tree and infers a value category (integer, float, range,
 * object) for each node; for objects it also infers a CLR type and sometimes a known value. It
 * warns where a variable path, operator or comparison cannot be resolved. ValidateLocalizedMessage
 * and ValidateConstants pass their embedded expressions through it only at Partial level or above.
 * Subclasses supply the default context, which picks combat or map builtins and any variable
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Scripting;
using Object = UnityEngine.Object;

namespace NorviVan
{
    public abstract class ContentValidator
    {
        /// <summary>
        /// The levels are ordered and checks are gated with &gt;= comparisons, so Partial and every
        /// level after it turn on the expression checks below.
        /// </summary>
        public enum ValidationAmount {
            None,
            Schema,
            Partial,
            Full,
            Runtime,
            Strict
        }

        protected IErrorReporter result;
        protected IResourceSource resources;
        protected ValidationAmount level;
        public bool listCheckedObjects = false;
        
        protected ContentValidator(ValidationAmount level, IErrorReporter errorReporter, IResourceSource resourceSource = null)
        {
            result = errorReporter;
            this.level = level;
            resources = resourceSource;
        }

        // Variable states during expression analysis.

        internal struct ExprValueState {
            /// <summary>
            /// An empty state (new ExprValueState{}) has a null type, which later member access
            /// rejects as a non-object, so it marks a node as unresolved.
            /// </summary>
            public Expression.Value.Type category;
            public System.Type type; // underlying type in Dictionary<string,object> or other object
            public object value;      // set if the value is already known during validation.

            /// <summary>
            /// Maps CLR integer types to Integer and Single/Double to Float. Boolean also counts as
            /// Integer, so it mixes with ints in operators. Every other type, including byte, char,
            /// decimal and string, becomes Object with its type kept for member lookup. The value
            /// is never set here.
            /// </summary>
            public static ExprValueState FromType(System.Type type) {
                switch(Type.GetTypeCode(type)) {
                    case TypeCode.Int64: return new ExprValueState{category=Expression.Value.Type.Integer, type=type};
                    case TypeCode.UInt64: return new ExprValueState{category=Expression.Value.Type.Integer, type=type};
                    case TypeCode.UInt16: return new ExprValueState{category=Expression.Value.Type.Integer, type=type};
                    case TypeCode.UInt32: return new ExprValueState{category=Expression.Value.Type.Integer, type=type};
                    case TypeCode.Int16: return new ExprValueState{category=Expression.Value.Type.Integer, type=type};
                    case TypeCode.Int32: return new ExprValueState{category=Expression.Value.Type.Integer, type=type};
                    
                    case TypeCode.Single: return new ExprValueState{category=Expression.Value.Type.Float, type=type};
                    case TypeCode.Double: return new ExprValueState{category=Expression.Value.Type.Float, type=type};
                    case TypeCode.Boolean: return new ExprValueState{category=Expression.Value.Type.Integer, type=type};
                    default:               return new ExprValueState{category=Expression.Value.Type.Object, type=type};
                }
            }
            /// <summary>
            /// Marker for values whose concrete type cannot be known during validation; member
            /// access on it is skipped and comparisons against it are accepted unchecked.
            /// </summary>
            internal class AnyType {}
        }
        
        public class ExprValidContext
        {
            // whether expression being checked is in a combat(true) or map(false) context, determines which builtins used
            internal ExpressionRootVars.BuiltinResolverCommon resolver => combat ? ExpressionRootVars.COMBAT_BUILTINS : ExpressionRootVars.MAP_BUILTINS;
            public bool combat = true;

            // variables found here are used as they are instead of being inferred.
            internal Dictionary<string, ExprValueState> varOverrides = new Dictionary<string, ExprValueState>();
        }
        
        // Factored validations, call these on objects as needed.

        protected abstract ExprValidContext DefaultExprValidContext();
        
        /// <summary>
        /// Types the whole tree with a single Traverse over the root. Node kinds that set
        /// visitChildren=false traverse their children themselves through visit, so each returned
        /// state is that node's inferred result. combine returns its first argument unchanged. A
        /// null expression is ignored, and a null context is replaced by the subclass default.
        /// </summary>
        protected void ValidateExprBasic(Expression expression, PluginObject context, ExprValidContext exprContext = null)
        {
            if (expression == null) return;

            if (exprContext == null) exprContext = DefaultExprValidContext();
            
            // Declared as null first so the lambda can refer to itself when it traverses child
            // nodes.
            Expression.Node.visit<ExprValueState> visit = null;
            System.Func<ExprValueState, ExprValueState, ExprValueState> combine = (x, y) => { return x; };
            visit = (Expression.Node n, ref bool visitChildren) => {
                switch(n) {
                    // Constants carry only a category; string constants also keep their text so
                    // that enum comparisons can check the name.
                    case Expression.ConstInt ci: return new ExprValueState{category=Expression.Value.Type.Integer };
                    case Expression.ConstFloat cf: return new ExprValueState{category=Expression.Value.Type.Float};
                    case Expression.ConstString cs: return new ExprValueState{category=Expression.Value.Type.Object, type=typeof(String), value=cs.Value};
                    
                    case Expression.Binop b: {
                        // Both operands are traversed explicitly just below, so default child
                        // traversal is switched off for this node.
                        visitChildren = false;
                        var left = b.left.Traverse(visit, combine);
                        var right = b.right.Traverse(visit, combine);
                        
                        if((b.type == Expression.Binop.Type.And) || (b.type == Expression.Binop.Type.Or)) {
                            // operations on something that we can agree is true/false
                            return new ExprValueState{category=Expression.Value.Type.Integer};
                        }
                        
                        if((left.category == Expression.Value.Type.Range) || (right.category == Expression.Value.Type.Range)) {
                            // non-boolean operations containing ranges
                            return new ExprValueState{category=Expression.Value.Type.Range};
                        }
                        
                        // Example: Object vs Integer snaps the Object side to Integer and they
                        // match. Integer vs Float stays mismatched, so both become Float. Object
                        // vs Float first becomes Integer vs Float and then Float.
                        if(left.category != right.category) {
                            // object => int is fine. snap mismatched classes to integers.
                            if(left.category == Expression.Value.Type.Object) left.category = Expression.Value.Type.Integer;
                            if(right.category == Expression.Value.Type.Object) right.category = Expression.Value.Type.Integer;
                            if(left.category != right.category) {
                                // still mismatched, promote both to float
                                right.category = left.category = Expression.Value.Type.Float;
                            }
                        }
                        
                        // Reached only once both sides agree, so with Integer operands every
                        // operator, comparisons included, yields Integer.
                        if(left.category == Expression.Value.Type.Integer) {
                            return new ExprValueState{category=Expression.Value.Type.Integer};
                        }
                        
                        if(left.category == Expression.Value.Type.Object) {
                            // object comparisons: don't compare unknown types, only equality checks are supported
                            // and enum comparisons against other enums or strings get checked.
                            if(left.type == typeof(ExprValueState.AnyType) || right.type == typeof(ExprValueState.AnyType)) {
                                return new ExprValueState{category=Expression.Value.Type.Integer};
                            }

                            // Only Eq and InEq are accepted between objects; any other operator
                            // warns and returns an empty state.
                            switch(b.type) {
                                case Expression.Binop.Type.Eq:
                                case Expression.Binop.Type.InEq: {
                                    // Three checks follow. Two different enum types warn. An enum
                                    // on the left against a known string constant warns if
                                    // Enum.TryParse rejects the string for that enum. An enum on
                                    // the right of a string warns, because the name check only
                                    // handles the string on the right.
                                    if(left.type.IsEnum && right.type.IsEnum && left.type != right.type) {
                                        result.Warn($"Comparing incompatible enum values {left.type} {right.type} in '{b.ToString()}'", context);
                                    }
                                    object dummy;
                                    if(left.type.IsEnum && right.type == typeof(string) && right.value != null &&
                                       !System.Enum.TryParse(left.type, (string)right.value, out dummy)) {
                                        result.Warn($"Unrecognized enum value '{right.value}' for type {left.type} in '{b.ToString()}'", context);
                                    }
                                    if(right.type.IsEnum && left.type == typeof(string) ) {
                                        result.Warn($"Unsupported enum comparison, string must be on right. '{b.ToString()}'", context);
                                    }
                                    return new ExprValueState{category=Expression.Value.Type.Integer};
                                }
                            }
                            result.Warn($"Unsupported operation {b.OpChar()} in expression '{b.ToString()}'", context);
                            return new ExprValueState{};
                        }
                        
                        // By elimination only Float remains here: comparisons give Integer as a
                        // boolean, and arithmetic stays Float.
                        Debug.Assert(left.category == Expression.Value.Type.Float, $"Expected float but found category {left.category} in {b}. @{context}");
                        switch(b.type) {
                            case Expression.Binop.Type.Eq:
                            case Expression.Binop.Type.InEq:
                            case Expression.Binop.Type.Lt:
                            case Expression.Binop.Type.Le:
                            case Expression.Binop.Type.Gt:
                            case Expression.Binop.Type.Ge:
                                return new ExprValueState{category=Expression.Value.Type.Integer};
                            default:
                                return new ExprValueState{category=Expression.Value.Type.Float};
                        }
                    }
                    
                    // '+' passes the operand state through and '!' gives Integer. '-' keeps
                    // Integer and Range and turns anything else into Float. Any other operator
                    // breaks out to the empty state at the end.
                    case Expression.UnaryOp uo: {
                        visitChildren = false;
                        var r = uo.Data.Traverse(visit, combine);
                        switch(uo.Operation) {
                            case '+': return r;
                            case '!': return new ExprValueState{category=Expression.Value.Type.Integer};
                            case '-': {
                                if((r.category == Expression.Value.Type.Integer) || (r.category == Expression.Value.Type.Range)) {
                                    return r; // pass ranges through
                                } else {
                                    return new ExprValueState{category=Expression.Value.Type.Float};
                                }
                            }
                        }
                        break;
                    }
                    
                    // Only R and CHOOSE are typed. Other builtins break out with default child
                    // traversal still on and end with an empty state.
                    case Expression.BuiltinFuncExpr bi: {
                        switch(bi.Function) {
                            case "R": {
                                return new ExprValueState {category=Expression.Value.Type.Range};
                            }
                            // The result always takes the true branch's state. A mismatch is
                            // reported, as Info only, when the true branch is an object: Object
                            // string vs Integer reports, while Integer vs Object does not.
                            case "CHOOSE": {
                                // compare the value categories of both branches.
                                visitChildren = false;
                                bi.Args[0].Traverse(visit, combine); // condition result is not used
                                var tv = bi.Args[1].Traverse(visit, combine);
                                var fv = bi.Args[2].Traverse(visit, combine);
                                if(tv.category == Expression.Value.Type.Object) {
                                    if(fv.category == Expression.Value.Type.Object) {
                                        if(tv.type != fv.type) {
                                            result.Info($"Mismatched CHOOSE value types in {bi.ToString()}", context);
                                        }
                                    } else {
                                        result.Info($"Mismatched CHOOSE value types in {bi.ToString()}", context);
                                    }
                                }
                                return tv;
                            }
                        }
                        break;
                    }
                    
                    // Resolves a dotted path. The root is typed from TargetObj if present.
                    // Otherwise the first name is looked up in the overrides, then the global root
                    // variable types, then the chosen resolver's builtin variables, in that order,
                    // so an override shadows the other two. The remaining names are then resolved
                    // one member at a time by reflection.
                    case Expression.VariableExpr ve: {
                        visitChildren = false;

                        // Get the type of the root.
                        var t = ExprValueState.FromType(typeof(int));
                        int index = 0;
                        if(ve.TargetObj != null) {
                            t = ve.TargetObj.Traverse(visit, combine);
                        } else {
                            string name = ve.Names[0];
                            ExprValueState root;
                            Type rootType;
                            object rootInstance;
                            if(exprContext.varOverrides.TryGetValue(name, out root)) {
                                t = root;
                            } else if(ExpressionRootVars.ALL.TryGetValue(name, out rootType)) {
                                t = ExprValueState.FromType(rootType);
                            } else if(exprContext.resolver.VARS.TryGetValue(name, out rootInstance)) {
                                // Builtins are looked up as actual instances, so both type and
                                // value are known, which lets later dictionary lookups check keys
                                // against real contents.
                                var value = Expression.FuncExpr.ProcessFuncResult(rootInstance);
                                t = new ExprValueState {category=value.type, type=value.ToObject()?.GetType(), value=value.ToObject()};
                            } else {
                                result.Warn($"Unrecognized root variable '{ve.Names[0]}' in expression '{ve}'", context);
                                return new ExprValueState {};
                            }
                            
                            // The first name was consumed by the root lookup, so the member walk
                            // starts at the second.
                            index = 1;
                        }
                        
                        // Expand the type one by one mapping types on the way. If any fails then abort.
                        for(int i = index; i<ve.Names.Count; ++i) {
                            var name = ve.Names[i];
                            // A member that is itself an Expression is typed by traversing its
                            // root when the instance is known. Without an instance it becomes
                            // AnyType, and the following names are then skipped unchecked.
                            if(t.type == typeof(Expression)) {
                                if(t.value is Expression expr) {
                                    t = expr.Root.Traverse(visit, combine);
                                } else {
                                    t = new ExprValueState{category=Expression.Value.Type.Object, type=typeof(ExprValueState.AnyType), value=null};
                                    continue;
                                }
                            }
                            if(t.category != Expression.Value.Type.Object || t.type == null) {
                                result.Warn($"Unrecognized trying to acces property '{name}' on non object in expression '{ve}'", context);
                                return new ExprValueState {};
                            }
                            // Untyped objects cannot be inspected, so the rest of the path is
                            // accepted as it is.
                            if(t.type == typeof(ExprValueState.AnyType) || t.type == typeof(object)) {
                                continue;
                            }
                            var members = t.type.GetMember(name);
                            MemberInfo preferredMember = null;
                            // With no reflected member, dictionary-like objects are searched by
                            // key. A known instance must contain the name, or a warning is raised.
                            // An unknown instance turns the result into AnyType.
                            if(members == null || members.Length == 0) {
                                if(typeof(IMinimalDict<string, object>).IsAssignableFrom(t.type)) {
                                    if(t.value != null) {
                                        if((t.value as IMinimalDict<string, object>).TryGetValue(name, out var sub)) {
                                            // The found entry is typed as Object even if it holds
                                            // a number; binary operators later snap such Objects
                                            // to Integer.
                                            t = new ExprValueState{category=Expression.Value.Type.Object, type=sub.GetType(), value=sub};
                                        } else {
                                            result.Warn($"Missing constant '{name}' in expression '{ve}'", context);
                                            return new ExprValueState {};
                                        }
                                    } else {
                                        t = new ExprValueState{category=Expression.Value.Type.Object, type=typeof(ExprValueState.AnyType), value=null};
                                    }
                                    continue;
                                }
                                result.Warn($"Missing property '{name}' on object with type {t.type?.Name} in expression '{ve}'", context);
                                return new ExprValueState {};
                            } else if(members.Length > 1) { // disambiguate overloads
                                foreach(var m in members) {
                                    if(m.GetCustomAttribute(typeof(Expression.MethodPreference), false) != null) {
                                        preferredMember = m;
                                        break;
                                    }
                                }
                                if(preferredMember == null) {
                                    result.Warn($"Member '{name}' overloads({members.Length}) not supported in type '{t.type?.Name}', when processing expression '{ve.ToString()}'", context);
                                    return new ExprValueState {};
                                }
                            }

                            var member = preferredMember != null ? preferredMember : members[0];
                            // Properties and fields take their declared type through FromType,
                            // with no known value. A method becomes an InvokeHandle, whose return
                            // type is read when the path is called as a function.
                            if(member.MemberType.HasFlag(MemberTypes.Property)) {
                                var prop = member as PropertyInfo;
                                t = ExprValueState.FromType(prop.PropertyType);
                            } else if(member.MemberType.HasFlag(MemberTypes.Field)) {
                                var field = member as FieldInfo;
                                t = ExprValueState.FromType(field.FieldType);
                            } else if(member.MemberType == MemberTypes.Method) {
                                var mi = member as MethodInfo;
                                var invokeable = new Expression.InvokeHandle{ method=mi };
                                t = new ExprValueState {category=Expression.Value.Type.Object, type=typeof(Expression.InvokeHandle), value=invokeable};
                            } else {
                                result.Warn($"Member '{name}' not supported in type '{t.type?.Name}', when processing expression '{ve.ToString()}'", context);
                                return new ExprValueState {};
                            }
                        }
                        // An Expression-typed final member is unwrapped the same way, so the path
                        // yields the type of the expression it refers to.
                        if(t.type == typeof(Expression)) {
                            if(t.value is Expression expr) {
                                t = expr.Root.Traverse(visit, combine);
                            } else {
                                t = new ExprValueState{category=Expression.Value.Type.Object, type=typeof(ExprValueState.AnyType), value=null};
                            }
                        }
                        
                        return t;
                    }
                    // The callee is typed first, and its return type comes from a known MethodInfo
                    // or InvokeHandle value. The arguments are traversed only for the warnings
                    // they raise. A known return type becomes the call's state; otherwise the
                    // state is empty.
                    case Expression.FuncExpr fe: {
                        visitChildren = false;
                        var f = fe.Function.Traverse(visit, combine);
                        Type ret=null;
                        if(f.value != null) {
                            switch(f.value) {
                                case MethodInfo mi:
                                    ret = mi.ReturnType;
                                    break;
                                case Expression.InvokeHandle ih:
                                    ret = ih.method.ReturnType;
                                    break;
                                default:
                                    Debug.Log($"zzzzzz {f.value.GetType()}");
                                    break;
                            }
                        }
                        foreach(var arg in fe.Args) {
                            var _ = arg.Traverse(visit, combine);
                        }
                        if(ret != null) {
                            var ret_st = ExprValueState.FromType(ret);
                            // function handles (null returns) default to expecting status effects.
                            if(ret_st.type == typeof(StatusEffect) && ret_st.value == null) ret_st.type = typeof(UnitRefStatusEffect);
                            return ret_st;
                        }
                        break;
                    }
                }
                    
                // Any node kind not handled above, or a handled one that breaks out, yields an
                // empty state with a null type.
                return new ExprValueState {};
            };
            
            // A null Root means there is nothing to check.
            expression.Root?.Traverse(visit, combine);
        }
        
        protected void ValidateLocalizedMessage(LocalizedMessage message, PluginObject context, ExprValidContext exprContext = null)
        {
            if(message == null) return;

            // Below Partial, messages are accepted without looking at their arguments. At Partial
            // or above, both the value and the fallback expression of each argument are checked in
            // the same context.
            if(level >= ValidationAmount.Partial) {
                if(message.args != null) {
                    foreach(var node in message.args) {
                        ValidateExprBasic(node.valueExpr, context, exprContext);
                        ValidateExprBasic(node.fallbackExpr, context, exprContext);
                    }
                }
            }
        }
        
        protected void ValidateConstants(ConstantBlock constants, PluginObject context, ExprValidContext exprContext = null)
        {
            // A null block or a null values collection is skipped. Otherwise each constant's value
            // expression is checked in one shared context, from Partial level up.
            if(constants?.values == null) return;

            if(level >= ValidationAmount.Partial) {
                foreach(var node in constants.values) {
                    ValidateExprBasic(node.Value, context, exprContext);
                }
            }
        }
    }
}
