/*
 * Defines XML-loaded ability effects and the handle each one returns so that callers can wait on
 * its visible result. An effect's Execute first resolves its target: from targetExpr, else from
 * its position side, else from the caller's default. It then stores that unit as TARGET in a
 * copied evaluation context and acts. AbilityAnimationEffect starts a named animation through the
 * runner, EffectReference raises an apply-effect event and then hands off to runner.DoEffect by
 * id, and BranchingEffect runs one case's effect list through the runner. A CombatAnimationHandle
 * wraps an animation, a manual completion flag or an existing AsyncFuncResult, and Wait turns any
 * of these into something awaitable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
/// <summary>
/// Completion token for one executed effect. The constructor that built it fixes its Type, and Type
/// together with done and manual decides what IsDone and Wait report.
/// </summary>
public class CombatAnimationHandle
{
	enum Type {
		Animation,
		Manual,
		Fresult
	}
	/// <summary>
	/// Set only by Finish. Once it is true, Stop leaves the animation alone and Wait returns an
	/// immediate zero wait for non-Fresult handles.
	/// </summary>
	public bool done = false;
	EffectAnimationBase animation;
	public bool looping = false;
	bool manual = false;
	private Type type = Type.Animation;
	
	// Compatibility with non-blocking effects, which are not waited in AbilityInvocation/NextAnimation loop
	AsyncFuncResult fresult;
	
	public EffectAnimationBase Animation => animation;

	/// <summary>
	/// A handle built with a null effect is done at once: IsDone is true and Wait returns Wait(0).
	/// BranchingEffect relies on this when no case matches.
	/// </summary>
	public CombatAnimationHandle(EffectAnimationBase effect)
	{
		animation = effect;
		done = false;
		this.type = Type.Animation;
	}
	
	/// <summary>
	/// With manual true, the handle stays pending until Finish is called. With false, it holds no
	/// animation, so it counts as done immediately.
	/// </summary>
	public CombatAnimationHandle(bool manual)
	{
		animation = null;
		this.manual = manual;
		done = false;
		this.type = Type.Manual;
	}

	/// <summary>
	/// Wait hands this stored result back unchanged, whatever done says.
	/// </summary>
	public CombatAnimationHandle(AsyncFuncResult waitCommand)
	{
		animation = null;
		manual = false;
		done = false;
		this.type = Type.Fresult;
		this.fresult = waitCommand;
	}	
	
	public void Stop()
	{
		if (animation != null && !done) {
			animation.Stop();
		}
	}
	
	public void Finish()
	{
		this.done = true;
	}
	
	/// <summary>
	/// Pending only while done is false and the handle either holds an animation or is manual.
	/// Example: new CombatAnimationHandle(true) reports false until Finish is called.
	/// </summary>
	public bool IsDone {
		get {
			return done || (!manual && animation == null);
		}
	}
	
	/// <summary>
	/// A Fresult handle returns its stored result first. Otherwise a finished or empty handle
	/// yields a zero wait, and anything still pending becomes an animation wait on this handle.
	/// </summary>
	public AsyncFuncResult Wait()
	{
		if (type == Type.Fresult) {
			return fresult;
		}
		if (done || (animation == null && !manual)) {
			return AsyncFuncResult.Wait(0);
		}
		return AsyncFuncResult.Animation(this);
	}

}

public abstract class AbilityEffect
{
	[XmlIgnore]
	public Expression condition;
	public Expression targetExpr;
	
	/// <summary>
	/// Setting the attribute text parses a new Expression. Reading it gives null when no condition
	/// is set, so XmlSerializer leaves the attribute out.
	/// </summary>
	[XmlAttribute(AttributeName = "condition")]
	public string ConditionString {
		get => condition?.ExpressionText;
		set => condition = new(value);
	}
	[XmlAttribute(AttributeName = "targetExpr")]
	public string TargetExprString {
		get => targetExpr?.ExpressionText;
		set => targetExpr = new(value);
	}
	
	/// <summary>
	/// With DefaultValue(true), XmlSerializer omits the attribute when the value is true.
	/// </summary>
	[XmlAttribute]
	[System.ComponentModel.DefaultValue(true)]
	public bool blocking = true;

	public abstract CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression defaultAmount, Expression.EvalContext context);
	
	public virtual void ApplyDefaults(CombatAbility ability)
	{
		
	}

	/// <summary>
	/// Source picks the user. Every other position, Default included, gives the current target.
	/// </summary>
	protected CombatUnit UnitFromPos(AbilityInvocation call, CombatAnimationPosition target)
	{
		CombatUnit t = call.currentTarget;
		if (target == CombatAnimationPosition.Source) {
			t = call.user;
		}
		return t;
	}
	
	/// <summary>
	/// targetExpr takes priority over side. If targetExpr yields null or something that is not a
	/// CombatUnit, defaultTarget is kept and side is not consulted. Without an expression, Default
	/// keeps defaultTarget, Source gives call.user, and any other side gives call.currentTarget.
	/// </summary>
	protected CombatUnit ResolveTarget(AbilityInvocation call, CombatAnimationPosition side, CombatUnit defaultTarget, Expression.EvalContext context)
	{
		CombatUnit target = defaultTarget;
		if (targetExpr != null) {
			object result = targetExpr.EvalObj(context);
			if (result != null)
			{
				if (result is CombatUnit unit) {
					target = unit;
				}
			}
		}
		else {
			if (side != CombatAnimationPosition.Default) {
				if (side == CombatAnimationPosition.Source) {
					target = call.user;
				} else {
					target = call.currentTarget;
				}
			}
		}
		return target;
	}
}

[XmlType("Animation")]
public class AbilityAnimationEffect : AbilityEffect
{
	[XmlAttribute]
	public string name;

	[XmlAttribute]
	public CombatAnimationPosition position = CombatAnimationPosition.Default;
	[XmlAttribute]
	public AnimationDirection direction = AnimationDirection.Character;
	[XmlAttribute]
	public BodyRegion placement;
	[XmlAttribute]
	public int dx;
	[XmlAttribute]
	public int dxRandom;
	[XmlAttribute]
	public int dy;
	[XmlAttribute]
	public int dyRandom;
	[XmlAttribute]
	public bool flipY = false;
	
	[XmlIgnore]
	public Expression amount;
	
	[XmlAttribute(AttributeName = "amount")]
	public string amountString {
		get => amount.ToString();
		set => amount = new(value);
	}
	
	public override CombatAnimationHandle Execute(
		AbilityInvocation call, 
		CombatRunner runner, 
		CombatUnit target,
		Expression amount,
		Expression.EvalContext context)
	{	
		// Resolve the target before copying the context, so that TARGET names the unit the
		// animation plays on.
		target = ResolveTarget(call, position, target, context);
		context = context.SetVarCOW("TARGET", target);
		
		// Offsets jitter around the base. For example, dx 10 with dxRandom 3 adds
		// runner.random.Range(-3, 3) to 10.
		var x = dx + runner.random.Range(-dxRandom, dxRandom);
		var y = dy + runner.random.Range(-dyRandom, dyRandom);
		
		var anim = runner.EffectAnimation(name, placement, direction, new Vector2(x, y), target, flipY);
		if (anim != null && anim.Animation != null)
		{
			// The effect's own amount replaces the caller's. The parameter is evaluated only when
			// an animation was actually created.
			if (this.amount != null) {
				amount = this.amount;
			}
			// A string result is passed to the animation as text. Any other result is evaluated
			// again as an int.
			object amountObj = amount.EvalObj(context);
			if (amountObj is string stringParam) {
				anim.Animation.SetParam(target, stringParam);
			}
			else {
				anim.Animation.SetParam(target, amount.Int(context));
			}
		}
		
		return anim;
	}
}

[XmlType("Ref")]
public class EffectReference : AbilityEffect
{
	[XmlAttribute]
	public string id;
	[XmlAttribute]
	public CombatAnimationPosition position = CombatAnimationPosition.Default;
	
	[XmlIgnore]
	public Expression amount;
	
	[XmlAttribute(AttributeName = "amount")]
	public string amountString {
		get => amount.ToString();
		set => amount = new(value);
	}
	
	public override CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression amount, Expression.EvalContext context)
	{
		target = ResolveTarget(call, position, target, context);
		context = context.SetVarCOW("TARGET", target);
		if (this.amount != null) {
			amount = this.amount;
		}
		// Listeners on the target may swap the unit or the amount in the event. DoEffect then uses
		// the event's amount and the possibly replaced unit, while context keeps TARGET as the
		// unit from before the event.
		UnitApplyEffectEvent applyEffectEvent = new();
		applyEffectEvent.call = call;
		applyEffectEvent.amount = amount;
		applyEffectEvent.effectId = this.id;
		var oldtarget = applyEffectEvent.unit = target;
		runner.events.SendEvent<UnitApplyEffectEvent>(applyEffectEvent.unit, applyEffectEvent);
		if (!object.ReferenceEquals(oldtarget, applyEffectEvent.unit)) {
			target = applyEffectEvent.unit;
		}
		return runner.DoEffect(id, applyEffectEvent.amount, call, target, context);
	}
}

[XmlType("Switch")]
public class BranchingEffect : AbilityEffect
{
	public class Branch
	{
		[XmlAttribute("v")] 
		public long value = 0;
		public List<AbilityEffect> effects = new List<AbilityEffect>();
	}
	
	[XmlElement("case")]
	public Branch[] branches = new Branch[0];
	[XmlIgnore]
	public Expression branchValue;

	[XmlAttribute(AttributeName = "value")]
	public string branchValueString {
		get => branchValue.ToString();
		set => branchValue = new(value);
	}
	
	public override CombatAnimationHandle Execute(AbilityInvocation call, CombatRunner runner, CombatUnit target, Expression amount, Expression.EvalContext context)
	{
		// Uses Default as the side, so only targetExpr can redirect a switch.
		target = ResolveTarget(call, CombatAnimationPosition.Default, target, context);
		context = context.SetVarCOW("TARGET", target);
		var value = branchValue.Int(context, -1, true);
		// Cases are checked in declaration order and the first one whose v equals the value wins.
		foreach (Branch branch in branches) {
			if (branch.value == value) {
				return runner.RunEffectsAsAnimationHandle(branch.effects, call, amount, target, context);
			}
		}
		
		// No case matched, so return an already-done handle and let waiting callers continue
		// immediately.
		return new CombatAnimationHandle(null as EffectAnimationBase);
	}
	
}
}
