/*
 * Holds the effects that abilities and event callbacks run, and the XML declarations of event
 * callbacks. Each effect's Execute gets the invocation, the runner, the current target, a default
 * amount expression and an evaluation context, and returns an animation handle or null. Combat
 * callbacks add listeners to runner.events that build a context from the event and extra
 * variables, check conditions, then start a coroutine that runs their effects through the runner.
 * Map callbacks instead interpret debug, eval and branching effects directly. Each registration is
 * returned as an EventRegistration so the listener can later be removed.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;
using System.Collections;

namespace NorviVan {
// xml effect

[XmlType("Do")]
public class GameplayEffectCall : AbilityEffect {
    [XmlAttribute]
    public string id;
    
    [XmlAttribute]
    [System.ComponentModel.DefaultValue(CombatAnimationPosition.Default)]
    public CombatAnimationPosition position = CombatAnimationPosition.Default;
    
    /// <summary>
    /// When null, Execute falls back to the amount expression passed in by the caller.
    /// </summary>
    [XmlIgnore]
    public Expression amount;
    
    [XmlAttribute("amount")]
    public string amountString {
        get {
            return amount.ToString();
        }
        set {
            // Parses the attribute text into a new Expression.
            amount = new Expression(value);
        }
    }
    
    [XmlAttribute]
    public string name;
    
    /// <summary>
    /// Resolves the real target from position, binds TARGET in the context through SetVarCOW, and
    /// lets this effect's own amount override the caller's. The amount is then evaluated to an
    /// integer and handed to RunGameplayHandler with id and name. No animation handle is returned.
    /// </summary>
    public override CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression amount, Expression.EvalContext context) {
        target = ResolveTarget(call, this.position, target, context);
        context = context.SetVarCOW("TARGET", target);
        if (this.amount != null) {
            amount = this.amount;
        }
        runner.RunGameplayHandler(id, call, amount.Int(context), target, name);
        return null;
    }

}

[XmlType("Eval")]
public class ExprEvalCall : AbilityEffect {
    [XmlIgnore]
    public Expression expr;

    [XmlAttribute("expr")]
    public string exprString {
        get {
            return expr.ToString();
        }
        set {
            expr = new Expression(value);
        }
    }
    
    public override CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression amount, Expression.EvalContext context) {
        // Works on a copied context with AMOUNT set to the caller's expression and TARGET to the
        // target resolved with the Default position. The expression is evaluated for its side
        // effects and its result is discarded.
        Expression.EvalContext exprContext = Expression.CopyVars(context);
        exprContext.SetVar("AMOUNT", amount);
        exprContext.SetVar("TARGET", ResolveTarget(call, CombatAnimationPosition.Default, target, exprContext));
        expr.Int(exprContext, 0, true);
        return null;
    }
}

[XmlType("Debug")]
public class EffectDebugMessage : AbilityEffect {
    [XmlAttribute]
    public string message = "";

    [XmlText]
    public string contentText {
        get {
            return message;
        }
        set {
            message = value;
        }
    }
    
    [XmlAttribute]
    public bool dumpContext = false;
    
    [XmlAttribute]
    public string messageExpr;
    
    public void DumpContext(Expression.EvalContext context2) {
        context2.Dump();
    }

    /// <summary>
    /// Logs the plain message and then the evaluated messageExpr when each is present. Variables
    /// are set on a copy of the context, so the caller's context keeps its values.
    /// </summary>
    public override CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression amount, Expression.EvalContext context) {
        Expression.EvalContext exprContext = Expression.CopyVars(context);
        exprContext.SetVar("AMOUNT", amount);
        exprContext.SetVar("TARGET", target);
        if (!string.IsNullOrEmpty(this.message)) {
            UnityEngine.Debug.Log(this.message);
        }
        if (messageExpr != null) {
            UnityEngine.Debug.Log(string.Format("{0}", new Expression(messageExpr).EvalObj(exprContext)));
        }
        // When neither message is given, dumpContext is set on the instance itself, so this and
        // every later run of the same effect also dumps the context.
        if (string.IsNullOrEmpty(this.message) && messageExpr == null) {
            dumpContext = true;
        }
        if (dumpContext) {
            DumpContext(exprContext);
            // The amount is evaluated with a fallback value so a failed evaluation still prints a
            // number.
            UnityEngine.Debug.Log(string.Format("amount: {0}", amount.Int(exprContext, -333333, false)));
            UnityEngine.Debug.Log(string.Format("target: {0}", target != null ? target.BasicDebug() : "null"));
        }

        return null;
    }
}

[XmlType("UnitAnimation")]
public class UnitAnimationEffect : AbilityEffect {
    [XmlAttribute]
    public CombatAnimationPosition position = CombatAnimationPosition.Default;
    
    [XmlAttribute]
    public string name;
    
    [XmlAttribute]
    public float speed = 1;
    
    [XmlAttribute]
    public bool forceRestart = false;
    
    public override CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression amount, Expression.EvalContext context) {
        // Resolves the target from this effect's position, then returns the runner's animation
        // handle for that unit.
        target = ResolveTarget(call, position, target, context);
        context = context.SetVarCOW("TARGET", target);
        return runner.UnitAnimation(this, target);
    }
}

[XmlType("Wait")]
public class WaitEffect : AbilityEffect {
    [XmlAttribute]
    public float time = 1;
    
    public override CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression amount, Expression.EvalContext context) {
        // Ignores all arguments and returns a handle that waits time seconds.
        return new CombatAnimationHandle(AsyncFuncResult.Wait(time));
    }
}

[XmlType("Sound")]
public class AbilitySoundEffect : AbilityEffect {
    [XmlAttribute]
    public string clip;
    
    [XmlAttribute]
    public float volume = 1;
    
    /// <summary>
    /// A value of zero or less means unset, and PlayDelayed then uses the default or auto-random
    /// bound. The same applies to highPitch.
    /// </summary>
    [XmlAttribute]
    public float lowPitch = -1;
    
    [XmlAttribute]
    public float highPitch = -1;
    
    [XmlAttribute]
    public float delay = 0.0f;
    
    [XmlAttribute]
    public float delayR = 0.0f; // random component on top of delay
    
    private const float AUTO_RANDOM_LOWP = 0.5f;
    private const float AUTO_RANDOM_HIGHP = 1.5f;
    
    [XmlAttribute]
    public bool autoRandom = false;
    
    [XmlAttribute]
    public float skipTime = 0.0f;
    
    [XmlAttribute]
    public bool allowMultiple = false;
    
    /// <summary>
    /// Coroutine whose whole body runs on its first step. It stops quietly if the music handler or
    /// resource manager is missing, and with a warning if the clip is not found. The pitch range
    /// starts at 1..1, widens to 0.5..1.5 with autoRandom, and each positive explicit bound
    /// overrides its end alone, so autoRandom with highPitch 1.2 gives 0.5..1.2. The start delay
    /// adds a uniform random part, so delay 0.2 with delayR 0.3 falls between 0.2 and 0.5.
    /// </summary>
    private System.Collections.Generic.IEnumerator<AsyncFuncResult> PlayDelayed() {
        MusicHandler music = MusicHandler.currentHandler;
        ResourceManager rm = SceneSingleton<ResourceManager>.instance;
        if (music == null || rm == null) {
            yield break;
        }
        UnityEngine.AudioClip audioClip = rm.GetSoundClip(clip);
        if (audioClip == null) {
            UnityEngine.Debug.LogWarning("Missing sound '" + clip + "'");
            yield break;
        }
        
        float lowPitch = 1, highPitch = 1;
        if (this.autoRandom) {
            lowPitch = AUTO_RANDOM_LOWP;
            highPitch = AUTO_RANDOM_HIGHP;
        }
        if (this.lowPitch > 0) {
            lowPitch = this.lowPitch;
        }
        if (this.highPitch > 0) {
            highPitch = this.highPitch;
        }

        float timePretend = this.delay;
        if (delayR > 0) {
            timePretend += UnityEngine.Random.Range(0.0f, delayR);
        }

        music.PlayAudio(
                audioClip,
                lowPitch, highPitch,
                this.volume,
                true, false, this.allowMultiple,
                false,
                0.1f,
                timePretend,
                this.skipTime);
    }

    /// <summary>
    /// Checks the same two singletons before starting PlayDelayed as a runner coroutine, and
    /// returns no handle either way.
    /// </summary>
    public override CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression defaultAmount, Expression.EvalContext context) {
        MusicHandler music = MusicHandler.currentHandler;
        ResourceManager rm = SceneSingleton<ResourceManager>.instance;
        if (music == null || rm == null) {
            return null;
        }
        runner.StartCombatCoroutine(PlayDelayed());

        return null;
    }
}

// triggered events

internal class ListenerHolder<T> : EventRegistration {
    
    [XmlIgnore]
    System.EventHandler<T> func;

    /// <summary>
    /// Keeps the exact delegate returned by AddListener, because Unregister has to remove that same
    /// delegate instance.
    /// </summary>
    public ListenerHolder(System.EventHandler<T> func) {
        this.func = func;
    }
    
    public void Unregister(ObserverEngine events) {
        events.RemoveListener<T>(this.func);
    }
}


//

[AttributeUsage (AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public class AbstractEventCallbacksAttribute : Attribute {}

/// <summary>
/// Common base for callback declarations: an optional condition, an optional listener priority and
/// the anyUnit flag.
/// </summary>
[AbstractEventCallbacks]
public abstract class EventCallbacks {
    [XmlIgnore]
    public Expression condition;
    
    [XmlAttribute("condition")]
    public string ConditionString {
        get {
            return condition?.ExpressionText;
        }
        set {
            this.condition = new Expression(value);
        }
    }
    
    /// <summary>
    /// Stays null when the XML gives no priority, and the Register methods pass this nullable value
    /// to AddListener.
    /// </summary>
    [XmlIgnore]
    public int? priority;
    
    /// <summary>
    /// Reports 100 when unset. The DefaultValue of 100 lets the serializer omit the attribute for
    /// that value.
    /// </summary>
    [XmlAttribute("priority")]
    [System.ComponentModel.DefaultValue(100)]
    public int PriorityAttr {
        get {
            return this.priority ?? 100;
        }
        set {
            this.priority = value;
        }
    }
    
    [XmlAttribute]
    [System.ComponentModel.DefaultValue(false)]
    public bool anyUnit = false;
    
    /// <summary>
    /// A missing condition always passes. Otherwise any nonzero integer result passes and zero
    /// fails.
    /// </summary>
    public virtual bool CheckCondition(Expression.EvalContext vars) {
        if (this.condition == null) {
            return true;
        }
        return this.condition.Int(vars) != 0;
    }
}

// for combatRUnner
public abstract class CombatEventCallbacks : EventCallbacks {
    public List<AbilityEffect> effects = new List<AbilityEffect>();
    
    [XmlAttribute]
    [System.ComponentModel.DefaultValue(CombatAnimationPosition.Default)]
    public CombatAnimationPosition position = CombatAnimationPosition.Default;
    
    [XmlIgnore]
    public Expression amount;
    [XmlIgnore]
    string methodStringArg = null;
    
    /// <summary>
    /// The do and ref shortcuts copy amount and nameArg into their effect at the moment they are
    /// read. Setting those attributes after any effect exists throws InvalidDataException instead
    /// of leaving earlier effects with stale values. Position has no such check.
    /// </summary>
    void CheckAttributeOrder() {
        if (effects.Count > 0) {
            throw new System.IO.InvalidDataException("Amount and name must be specified before effect and action not after");
        }
    }
    
    [XmlAttribute("amount")]
    public string amountString {
        get {
            return this.amount?.ExpressionText;
        }
        set {
            CheckAttributeOrder();
            this.amount = new Expression(value);
        }
    }

    /// <summary>
    /// Appends an EffectReference that shares the current amount Expression instance and copies the
    /// current position.
    /// </summary>
    [XmlAttribute("ref")]
    public string EffectShortcut {
        get {
            return "";
        }
        set {
            EffectReference eff = new EffectReference();
            eff.id = value;
            eff.amount = this.amount;
            eff.position = this.position;
            this.effects.Add(eff);
        }
    }

    [XmlAttribute("nameArg")]
    public string nameArg {
        get {
            return this.methodStringArg;
        }
        set {
            CheckAttributeOrder();
            this.methodStringArg = value;
        }
    }

    /// <summary>
    /// Appends a GameplayEffectCall that takes the current amount, position and nameArg. Amount and
    /// nameArg have to come earlier in the XML, as CheckAttributeOrder enforces.
    /// </summary>
    [XmlAttribute("do")]
    public string DoActionShortcut {
        get {
            return "";
        }
        set {
            GameplayEffectCall eff = new GameplayEffectCall();
            eff.id = value;
            eff.amount = this.amount;
            eff.position = this.position;
            eff.name = this.nameArg;
            this.effects.Add(eff);
        }
    }
    
    /// <summary>
    /// Captures no amount. ExprEvalCall binds AMOUNT from the caller's expression when it runs.
    /// </summary>
    [XmlAttribute("eval")]
    public string DoEvalShortcut {
        get {
            return "";
        }
        set {
            ExprEvalCall eff = new ExprEvalCall();
            eff.expr = new Expression(value);
            this.effects.Add(eff);
        }
    }
    
    public abstract void Register(CombatRunner runner, RegisteredCallbacks target,
            List<(string, object)> additionalVars, List<EventRegistration> deregisterList);
}

// for sessionruntime
public abstract class MapEventCallbacks : EventCallbacks {
    public List<AbilityEffect> effects = new List<AbilityEffect>();

    public abstract void Register(SessionRuntime runner, RegisteredCallbacks target, List<(string, object)> additionalVars, List<EventRegistration> deregisterList);
}

public abstract class MapEventCallbacksBase<T> : MapEventCallbacks {
    
    /// <summary>
    /// Interprets only three effect kinds synchronously: debug messages are logged, eval
    /// expressions are evaluated and their result dropped, and branching effects recurse into
    /// branches. Any other effect type in the list is skipped without notice. Effects whose
    /// condition evaluates to zero are skipped, and a null list does nothing.
    /// </summary>
    private void ExecuteEffects(SessionRuntime runner, Expression.EvalContext context, List<AbilityEffect> effects) {
        if (effects == null) {
            return;
        }
        foreach (AbilityEffect effect in effects) {
            if (effect.condition != null && effect.condition.Int(context) == 0) {
                continue;
            }
            
            EffectDebugMessage debug = effect as EffectDebugMessage;
            if (debug != null) {
                if (!string.IsNullOrEmpty(debug.message)) {
                    UnityEngine.Debug.Log(debug.message);
                }
                if (debug.messageExpr != null) {
                    UnityEngine.Debug.Log(string.Format("{0}", new Expression(debug.messageExpr).EvalObj(context)));
                }
            } else {
                
                ExprEvalCall code = effect as ExprEvalCall;
                if (code != null) {
                    code.expr.Int(context);
                } else {
            
                    BranchingEffect branching = effect as BranchingEffect;
                    if (branching != null) {
                        // The branch value is evaluated with -1 as fallback. Every branch whose
                        // value matches runs, so duplicate branch values all execute, in list
                        // order.
                        long val = branching.branchValue.Int(context, -1);
                        foreach (BranchingEffect.Branch branch in branching.branches) {
                            if (branch.value == val) {
                                ExecuteEffects(runner, context, branch.effects);
                            }
                        }
                    }
                }
            }
        }
    }
    private void ExecuteEffects(SessionRuntime runner, Expression.EvalContext context) {
        ExecuteEffects(runner, context, this.effects);
    }
    /// <summary>
    /// Hook for subclasses to filter events using the event data and the registering object. It
    /// passes by default.
    /// </summary>
    public virtual bool AdditionalCondition(ref T data, object filterObject, Expression.EvalContext vars) {
        return true;
    }
    
    /// <summary>
    /// Each event builds a fresh MAP_BUILTINS context holding the event as "event" and then the
    /// extra variables. It runs the effects only if both the declared condition and
    /// AdditionalCondition pass. The closure holds the additionalVars list itself, so entries added
    /// to it later show up in later events.
    /// </summary>
    public override void Register(SessionRuntime runner, RegisteredCallbacks target, List<(string, object)> additionalVars, List<EventRegistration> unregisterOutput) {
        System.EventHandler<T> handler = runner.events.AddListener<T>((o, data) => {
                var context = new Expression.EvalContext(ExpressionRootVars.MAP_BUILTINS);
                context.SetVar("event", data);
                
                foreach (var var in additionalVars) {
                    string varName = var.Item1;
                    object obj = var.Item2;
                    context.SetVar(varName, obj);
                }

                if (!CheckCondition(context) || !AdditionalCondition(ref data, target.contextObject, context)) {
                    return;
                }
                
                this.ExecuteEffects(runner, context);
            }, this.priority);
        unregisterOutput.Add(new ListenerHolder<T>(handler));
    }
}

/// <summary>
/// The combat overload registers only events and the session overload only otherEvents. Each
/// returns a new list with one registration per declaration, and the default empty arrays give an
/// empty list.
/// </summary>
public class CallbackSet {
    
    public CombatEventCallbacks[] events = new CombatEventCallbacks[0];
    
    public MapEventCallbacks[] otherEvents = new MapEventCallbacks[0];
    
    public List<EventRegistration> Register(CombatRunner runner, RegisteredCallbacks target, List<(string, object)> additionalVars) {
        List<EventRegistration> output = new List<EventRegistration>();
        foreach (var eventDecl in this.events) {
            eventDecl.Register(runner, target, additionalVars, output);
        }
        return output;
    }
    
    public List<EventRegistration> Register(SessionRuntime sessionRuntime, RegisteredCallbacks target, List<(string, object)> additionalVars) {
        List<EventRegistration> output = new List<EventRegistration>();
        foreach (var eventDecl in this.otherEvents) {
            eventDecl.Register(sessionRuntime, target, additionalVars, output);
        }
        return output;
    }
}

/// <summary>
/// contextObject is passed to AdditionalCondition as the filter object, and the combat binder uses
/// it as the acting unit.
/// </summary>
public class RegisteredCallbacks {
    public object contextObject;

    public List<(string, StatusEffect)> items = new List<(string, StatusEffect)>();
    
    public RegisteredCallbacks(object context) {
        this.contextObject = context;
    }
    
    /// <summary>
    /// Linear search in which the first pair with an equal id wins, so a duplicate id later in the
    /// list is never returned. Returns null when no id matches.
    /// </summary>
    public StatusEffect GetStatusEffect(string needle) {
        foreach ((string id, StatusEffect effect) in this.items) {
            if (id == needle) {
                return effect;
            }
        }
        return null;
    }
    /// <summary>
    /// A missing status effect counts as 0.
    /// </summary>
    public long StatusAmount(string id) {
        var val = this.GetStatusEffect(id);
        return val == null ? 0 : val.Amount;
    }
    public bool HasEffect(string id) {
        return this.GetStatusEffect(id) != null;
    }
}

public abstract class CommonEventCallbackBinder<T> : CombatEventCallbacks {
    
    internal static T EVENT_TYPE;

    public virtual bool AdditionalCondition(ref T data, object filterObject, Expression.EvalContext vars) {
        return true;
    }
    /// <summary>
    /// Default invocation with no ability, where the current unit is both the center and the only
    /// target. A null unit gives a list holding null.
    /// </summary>
    public virtual AbilityInvocation MakeCall(T data, CombatUnit current) {
        CombatUnit center = current;
        List<CombatUnit> targets = new List<CombatUnit> { current };
        return new AbilityInvocation(null, center, targets);
    }
    /// <summary>
    /// Per event it builds a COMBAT_BUILTINS context with "event" and the extra variables, and sets
    /// AMOUNT to 1 only if no extra variable supplied it. Then it checks the condition and
    /// AdditionalCondition. The acting unit is contextObject as a CombatUnit, or null if it is
    /// anything else. The effects are started as a coroutine tied to that unit, beginning at the
    /// call's current target.
    /// </summary>
    public override void Register(CombatRunner runner, RegisteredCallbacks target, List<(string, object)> additionalVars, List<EventRegistration> unregisterOutput) {
        
        System.EventHandler<T> handler = runner.events.AddListener<T>((o, data) => {
                var context = new Expression.EvalContext(ExpressionRootVars.COMBAT_BUILTINS);
                context.Add("event", data);
                
                foreach (var var in additionalVars) {
                    string varName = var.Item1;
                    object obj = var.Item2;
                    context.Add(varName, obj);
                }
                if (!context.variables.ContainsKey("AMOUNT")) {
                    context.Add("AMOUNT", 1);
                }

                if (!CheckCondition(context) || !AdditionalCondition(ref data, target.contextObject, context)) {
                    return;
                }

                CombatUnit current = target.contextObject as CombatUnit;
                AbilityInvocation call = MakeCall(data, current);
                
                // A "statusEffect" variable must hold a StatusEffect or be absent. If absent, the
                // call gets a null effect.
                StatusEffect statusx = (StatusEffect)context.variables.GetValueOrDefault("statusEffect");
                call.effect = statusx;
                
                // The runner's shared AMOUNT expression is used unless this declaration set its
                // own amount.
                Expression amountx = CombatRunner.AMOUNT_EXPR;
                if (this.amount != null) {
                    amountx = this.amount;
                }
                


                runner.StartCombatCoroutine(runner.RunEffects(this.effects, call, amountx, call.currentTarget, context).GetEnumerator(), unit: current);
            }, this.priority);
        unregisterOutput.Add(new ListenerHolder<T>(handler));
    }
}
}
