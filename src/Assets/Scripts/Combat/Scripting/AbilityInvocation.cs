/*
 * Holds the state of one ability use by a unit. It keeps the ability (copied on first
 * modification), the targets, the current target, the progress stage, the interruption state and
 * the tick delays. The target helpers read the first and last list entries. FinalizeTargets
 * re-resolves targets through the runner and then broadcasts a targeted event. EstimateFocus walks
 * effect references to sum focus amounts. SetDelays and ReduceDelay keep the user's tickWait equal
 * to delay plus delayAfter.
 */
using System;
using System.Collections.Generic;

namespace NorviVan
{
	/* ONLY INTENDED TO BE USED INSIDE A CombatRunner */
	public class AbilityInvocation
	{
		public enum State { Normal, Interrupted }
		public enum Progress { Start, Windup, Delay, Prepare, AttackHit, Finished }

		/// <summary>
		/// Reads go to the modified copy once one exists, otherwise to the shared initial ability.
		/// </summary>
		public CombatAbility ability => modifiedAbility != null ? modifiedAbility : initialAbility;
		/// <summary>
		/// First access copies the initial ability so edits stay on this invocation; later accesses
		/// return that same copy.
		/// </summary>
		public CombatAbility ModifyAbility {
			get {
				if (modifiedAbility == null) {
					modifiedAbility = initialAbility.Copy();
				}
				return modifiedAbility;
			}
		}
		public CombatAbility InitialAbility => initialAbility;
		private CombatAbility initialAbility, modifiedAbility;
		public StatusEffect effect;
		public Expression baseAmountOverride;
		public CombatUnit user;
		public List<CombatUnit> targets;
		private CombatUnit _currentTarget;
		public int delay, delayAfter, iteration;
		public bool cancelled;
		public State state;
		public object failReason;
		public Progress progress;

		/// <summary>
		/// Clearing the copy makes later reads see the new ability and drops earlier modifications.
		/// </summary>
		public void SetAbility(CombatAbility ability)
		{
			this.initialAbility = ability;
			this.modifiedAbility = null;
		}

		public SidePos targetPosition {
			// Not intended for setting, instead change targets
			get => ExtractSidePos();
		}

		public CombatUnit currentTarget
		{
			get
			{
				// An explicitly set target wins. Otherwise the first list entry is used, or null
				// when the list is null or empty.
				if (_currentTarget != null) return _currentTarget;
				if (targets != null && targets.Count > 0) return targets[0];
				return null;
			}
			set
			{
				_currentTarget = value;
			}
		}
		public int TargetCount
		{
			get
			{
				return targets != null ? targets.Count : 0;
			}
		}
		public CombatUnit MainTarget
		{
			get
			{
				if (targets != null && targets.Count > 0) return targets[0];
				return null;
			}
		}
		public bool IsPrimaryTarget(CombatUnit unit)
		{
			return unit == MainTarget;
		}
		public bool IsLastTarget(CombatUnit unit)
		{
			if (targets != null && targets.Count > 0)
				return (unit == targets[targets.Count - 1]);
			return false;
		}

		public AbilityInvocation(CombatAbility ability, CombatUnit user, List<CombatUnit> targets = null)
		{
			this.initialAbility = ability;
			this.user = user;
			this.targets = targets;
		}

		/// <summary>
		/// Fields are assigned by reference, so the target list is shared rather than duplicated. A
		/// base amount override is copied into a freshly made modified ability.
		/// </summary>
		public AbilityInvocation CopyBase()
		{
			AbilityInvocation o = new AbilityInvocation(initialAbility, user);
			o.effect = effect;
			o.targets = targets;
			o._currentTarget = _currentTarget;
			o.delay = delay;
			o.delayAfter = delayAfter;
			o.iteration = iteration;
			o.cancelled = cancelled;
			o.state = state;
			o.failReason = failReason;
			o.baseAmountOverride = baseAmountOverride;
			o.progress = progress;
			if (baseAmountOverride != null)
			{
				o.ModifyAbility.amount = o.baseAmountOverride.Copy();
			}
			return o;
		}

		public void Cancel()
		{
			cancelled = true;
		}

		public void RefreshTargets(CombatRunner runner)
		{
			// Only All targeting or the TargetRelBase flag re-resolves, using the first target's
			// placement as base position; other targeting keeps the list as is.
			if (ability.targetingType == TargetingType.All || ability.targetingType.HasFlag(TargetingType.TargetRelBase))
			{
				// Expression depends on base target, so we need to recalculate
				this.targets = runner.resolveTargets(null, this.targetPosition, ability, user);
			}
		}

		/// <summary>
		/// Targets are refreshed before the event so listeners see the final list.
		/// </summary>
		public void FinalizeTargets(CombatRunner runner)
		{
			RefreshTargets(runner);
			// Finally send event:
			{
				AbilityTargetedEvent eventData = new AbilityTargetedEvent(this);
				runner.events.SendEvent(this, eventData);
			}
		}

		/// <summary>
		/// Recurses through each referenced named effect and skips unknown ids. Only references to
		/// "cw.focus_combined" add to the output, and only when their amount evaluates above zero.
		/// </summary>
		private void EstimateFocus(List<AbilityEffect> effects, in Expression.EvalContext context, CombatData combatData, ref int output)
		{
			foreach (var e in effects)
			{
				if (e is EffectReference eref)
				{
					var namedEffect = combatData.EffectById.GetValueOrDefault(eref.id);
					if (namedEffect != null)
					{
						if (namedEffect.id == "cw.focus_combined")
						{
							if (eref.amount != null)
							{
								long value = eref.amount.Int(context, -1);
								if (value > 0)
								{
									output += (int)value;
								}
							}
						}
						else
						{
							EstimateFocus(namedEffect.effects, context, combatData, ref output);
						}
					}
				}
			}
		}

		/// <summary>
		/// Sums the focus of the prepare, attack, hit, cleanup and windup phases into one total.
		/// </summary>
		public int EstimateFocus(Expression.EvalContext context, CombatData combatData)
		{
			int totalFocus = 0;
			EstimateFocus(ability.prepare.effects, context, combatData, ref totalFocus);
			EstimateFocus(ability.attack.effects, context, combatData, ref totalFocus);
			EstimateFocus(ability.hit.effects, context, combatData, ref totalFocus);
			EstimateFocus(ability.cleanup.effects, context, combatData, ref totalFocus);
			EstimateFocus(ability.windup.effects, context, combatData, ref totalFocus);
			return totalFocus;
		}

		SidePos ExtractSidePos()
		{
			if (targets == null || targets.Count < 1) return SidePos.NewUnset;
			return targets[0].Placement;
		}

		/// <summary>
		/// Negative values clamp to zero before the int casts. For example, delay 3 and delayAfter
		/// -2 store 3 and 0 and set tickWait to 3.
		/// </summary>
		public void SetDelays(long delay, long delayAfter)
		{
			delay = Math.Max(0, delay);
			delayAfter = Math.Max(0, delayAfter);
			this.delay = (int)delay;
			this.delayAfter = (int)delayAfter;
			user.tickWait = (int)(delay + delayAfter);
		}

		/// <summary>
		/// Spends the amount on delay first and any rest on delayAfter. For example, delay 2,
		/// delayAfter 5 and amount 4 leave 0 and 3, so tickWait is 3. An amount of zero or less
		/// changes nothing.
		/// </summary>
		public void ReduceDelay(int amount)
		{
			if (amount <= 0) return;
			if (delay > 0)
			{
				int reduce = Math.Min(delay, amount);
				delay -= (int)reduce;
				amount -= reduce;
			}
			if (delayAfter > 0 && amount > 0)
			{
				int reduce = Math.Min(delayAfter, amount);
				delayAfter -= (int)reduce;
			}
			user.tickWait = Math.Max(0, (int)(delay + delayAfter));
		}
	}
}
