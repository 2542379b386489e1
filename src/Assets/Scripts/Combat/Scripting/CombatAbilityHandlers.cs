/*
 * Registers the built-in ability script with the combat runner and supplies the gameplay actions
 * that effect scripts call by name. DefaultAbilityHandler is an iterator the runner steps through.
 * It yields detach requests, tick waits, animation waits and effect results while moving the
 * invocation through windup, delay, prepare, repeated attack and hit, failed and cleanup phases.
 * It brackets the active part with AbilityActiveRegion1 events. The gameplay handlers share one
 * signature of invocation, runner, name, amount and target. Most return early on a null target and
 * then forward to runner operations on status effects, health, the timeline, positions, spawning,
 * rewards or targeting.
 */
using System;
using System.Collections.Generic;
namespace NorviVan
{
	public static class CombatAbilityHandlers
	{
		/// <summary>
		/// Event payload sent with enabled true after the delay on the normal path, and with
		/// enabled false when the handler finishes.
		/// </summary>
		public struct AbilityActiveRegion1
		{
			public bool enabled;
			public CombatUnit unit;
			public AbilityInvocation call;
		}

		public static void RegisterAllBuiltinHandlers(CombatRunner runner)
		{
			runner.AddAbilityGameplayHandlers(typeof(CombatAbilityHandlers));
			runner.AddAbilityHandlers(typeof(CombatAbilityHandlers));
		}

		/// <summary>
		/// Shared empty result returned for a skipped phase, so no new array is made each time.
		/// </summary>
		static readonly AsyncFuncResult[] EMPTY_FUNC_RESULT_LIST = new AsyncFuncResult[0];

		/// <summary>
		/// A phase whose condition evaluates to 0 is skipped entirely. A phase without a condition
		/// always runs its effects.
		/// </summary>
		static IEnumerable<AsyncFuncResult> RunPhase(AbilityInvocation call, CombatRunner runner, in AbilityPhase phase, in Expression.EvalContext context)
		{
			if (phase.condition != null && phase.condition.Int(context, 0, true) == 0)
			{
				return EMPTY_FUNC_RESULT_LIST;
			}
			return runner.RunEffects(phase.effects, call, null);
		}

		[AbilityHandler("default")]
		public static System.Collections.Generic.IEnumerator<AsyncFuncResult> DefaultAbilityHandler(AbilityInvocation call, CombatRunner runner)
		{
			Expression.EvalContext context;

			call.progress = AbilityInvocation.Progress.Start;

			// The "detach" tag yields a detach request before anything else happens.
			if (call.ability.tags.Contains("detach"))
			{
				yield return AsyncFuncResult.DetachUnit();
			}

			context = runner.ExpressionContext(call);

			// Windup effects and the wait only happen for a call that is still Normal and has a
			// positive delay; otherwise it moves straight to targeting.
			int initialDelay = call.delay;
			if (call.state == AbilityInvocation.State.Normal && initialDelay > 0)
			{
				foreach (var result in RunPhase(call, runner, call.ability.windup, context))
				{
					yield return result;
				}

				call.progress = AbilityInvocation.Progress.Windup;
				yield return AsyncFuncResult.Tick(initialDelay);
			}

			call.progress = AbilityInvocation.Progress.Delay;
			// Targets are finalized after the windup wait, so All and base-relative targeting
			// re-resolve against the board as it is then.
			call.FinalizeTargets(runner);

			if (call.state == AbilityInvocation.State.Normal)
			{
				// The enabled region event is only sent on the normal path, while the disabled one
				// at the end is sent in every case.
				runner.events.SendEvent(runner, new AbilityDelayDone(call));
				runner.events.SendEvent(runner, new AbilityActiveRegion1 { enabled = true, unit = call.user, call = call });

				foreach (var result in RunPhase(call, runner, call.ability.prepare, context))
				{
					yield return result;
				}
			}

			call.progress = AbilityInvocation.Progress.Prepare;

			// Handle zoom in effect
			CombatAnimationHandle zoomIn = null;
			Action zoomInCleanup = null;
			// The zoom is only wired up when the handle's animation is an AbilityZoomIn. Its
			// cleanup removes the dying listener and stops the zoom. It runs either when the user
			// dies mid-ability, through that listener, or after the repeat loop.
			if (call.state == AbilityInvocation.State.Normal)
			{
				if (!call.ability.tags.Contains("NoZoom"))
				{
					zoomIn = runner.EffectAnimation("Assets/Prefabs/AbilityZoomIn", new UnityEngine.Vector2(0, 0), new UnityEngine.Vector3(1F, 1F, 1F));
					if (zoomIn != null)
					{
						if (zoomIn.Animation is AbilityZoomIn zoomInAnim)
						{
							EventHandler<UnitDyingEvent> unitDyingWhileZoomingListener = null;

							zoomInCleanup = () => {
								runner.events.RemoveListener(unitDyingWhileZoomingListener);
								zoomIn.Stop();
							};
							unitDyingWhileZoomingListener = (object sender, UnitDyingEvent eventData) => {
								if (call.user == eventData.unit)
									zoomInCleanup();
							};
							const int ListenPriorityHigh = 100;
							runner.events.AddListener(unitDyingWhileZoomingListener, ListenPriorityHigh);

							zoomInAnim.SetAbilityCall(call);
						}
					}
				}
			}

			CombatAnimationHandle animationRet = null;
			bool aproachMovement = false;
			if (call.state == AbilityInvocation.State.Normal)
			{
				// Apporach movement
				aproachMovement = call.user.ui != null && call.user.ui.HaveAproachMovement(call.ability.tags);
				if (aproachMovement)
				{
					animationRet = call.user.ui.Approach(call.targets, call.ability.tags);
					if (animationRet != null)
					{
						yield return animationRet.Wait();
					}
				}
			}

			// State is checked once before the loop, and an interrupted call runs zero repeats.
			// For example, repeat 3 with two targets under the Normal pattern runs the attack
			// phase six times.
			long repeatCount = call.ability.repeat.Int(context);
			if (call.state != AbilityInvocation.State.Normal) repeatCount = 0;
			for (int i = 0; i < repeatCount; i++)
			{
				call.iteration = i;

				// With no targets, the attack phase still runs once per repeat, but no hit phase
				// runs.
				if (call.targets == null || call.targets.Count == 0)
				{
					foreach (var result in RunPhase(call, runner, call.ability.attack, context))
					{
						yield return result;
					}
				}
				else
				{
					// The loop stops early once every target is dead.
					bool isAnyAttackResolvable = false;
					foreach (var unit in call.targets) isAnyAttackResolvable |= unit.Alive;
					if (!isAnyAttackResolvable) break;

					var pattern = call.ability.repeatPattern;
					// Iterating over a copy keeps effects that replace or edit call.targets from
					// disturbing this pass.
					var targets = new List<CombatUnit>(call.targets);
					switch (pattern)
					{
						case CombatAbility.RepeatPattern.Normal:
						case CombatAbility.RepeatPattern.Attack1HitS:
						{
							// Attack1HitS runs the attack once, then a hit per target. Normal runs
							// an attack before each target's hit.
							if (pattern == CombatAbility.RepeatPattern.Attack1HitS)
							{
								foreach (var result in RunPhase(call, runner, call.ability.attack, context))
								{
									yield return result;
								}
							}

							foreach (var target in targets)
							{
								call.currentTarget = target;
								if (pattern == CombatAbility.RepeatPattern.Normal)
								{
									foreach (var result in RunPhase(call, runner, call.ability.attack, context))
									{
										yield return result;
									}
								}
								// A dead target gets no projectile and no hit, though in Normal
								// mode it still got the attack phase. The projectile is aimed at
								// MainTarget, and a blocking one is awaited before the hit.
								if (target.Alive)
								{
									if (call.ability.projectile != null)
									{
										var projectile = runner.ProjectileAnimation(call.ability.projectile, call.user, call.MainTarget);
										if (projectile != null && call.ability.projectile.blocking)
										{
											yield return projectile.Wait();
										}
									}
									foreach (var result in RunPhase(call, runner, call.ability.hit, context))
									{
										yield return result;
									}
								}
							}
							break;
						}
						// Attack1HitP runs the attack once. It then gathers the hit results of
						// every living target into one list before yielding any, so currentTarget
						// ends on the last living target.
						case CombatAbility.RepeatPattern.Attack1HitP:
						{
							foreach (var result in RunPhase(call, runner, call.ability.attack, context))
							{
								yield return result;
							}
							List<AsyncFuncResult> allWaitables = new List<AsyncFuncResult>();
							allWaitables.Capacity = targets.Count;

							if (call.ability.projectile != null)
							{
								foreach (var target in targets)
								{
									var projectile = runner.ProjectileAnimation(call.ability.projectile, call.user, target);
									if (projectile == null || !call.ability.projectile.blocking)
									{
										break;
									}
									allWaitables.Add(projectile.Wait());
									break;
								}
							}

							foreach (var result in allWaitables)
							{
								yield return result;
							}
							allWaitables.Clear();

							foreach (var target in targets)
							{
								if (target.Alive)
								{
									call.currentTarget = target;
									foreach (var result in RunPhase(call, runner, call.ability.hit, context))
									{
										allWaitables.Add(result);
									}
								}
							}

							foreach (var result in allWaitables)
							{
								yield return result;
							}
							break;
						}
					}
				}
			}

			// The zoom cleanup runs after the loop, whether the loop completed, broke early or was
			// skipped.
			zoomInCleanup?.Invoke();

			// Return from apporach movement
			animationRet = null;
			// Returning from the approach requires the UI to still exist at this point.
			if (aproachMovement && call.user.ui != null)
			{
				// Return from apporach movement
				animationRet = call.user.ui.ReturnToPos();
				if (animationRet != null)
				{
					yield return animationRet.Wait();
				}
			}

			// The failed phase runs only for interrupted calls, before cleanup, which always runs.
			if (call.state == AbilityInvocation.State.Interrupted)
			{
				foreach (var result in RunPhase(call, runner, call.ability.failed, context))
				{
					yield return result;
				}
			}

			// AttackHit is set after the loop and any failed phase, just before cleanup.
			call.progress = AbilityInvocation.Progress.AttackHit;

			foreach (var result in RunPhase(call, runner, call.ability.cleanup, context))
			{
				yield return result;
			}

			call.progress = AbilityInvocation.Progress.Finished;

			runner.events.SendEvent(runner, new AbilityActiveRegion1 { enabled = false, unit = call.user, call = call });
		}




		// AbilityGameplayHandlers
		[AbilityGameplayHandler("")]
		public static void StatusEffect( AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			// Negative amounts are ignored, while zero still adds the status.
			if (amount >= 0)
			{
				runner.AddStatusEffect(target, name, use, amount);
			}
		}
		[AbilityGameplayHandler("")]
		public static void ReduceStatusEffect(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			var statusEffect = target.GetStatusEffect(name);
			// Only an existing status is reduced, and only by a positive amount.
			if (statusEffect != null && amount > 0)
			{
				runner.ReduceEffect(target, statusEffect, (long)amount, use);
			}
		}
		[AbilityGameplayHandler("")]
		public static void SetStatusEffect(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			// Sets the amount on the target whether or not the status is already present, with the
			// amount cast to int.
			runner.SetStatusAmount(target, name, (int)amount, true);
		}
		[AbilityGameplayHandler("")]
		public static void RemoveStatusEffect(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			var statusEffect = target.GetStatusEffect(name);
			if (statusEffect != null)
			{
				runner.RemoveStatusEffect(target, statusEffect);
			}
		}
		[AbilityGameplayHandler("")]
		public static void Damage( AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			runner.DamageUnit(target, (int)amount, use);
		}
		[AbilityGameplayHandler("")]
		public static void Kill( AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			runner.Kill(target);
		}
		[AbilityGameplayHandler("")]
		public static void Heal( AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			runner.HealUnit(target, (int)amount, use);
		}
		[AbilityGameplayHandler("")]
		public static void SetHealth(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			runner.SetUnitHealth(target, (int)amount);
		}
		[AbilityGameplayHandler("")]
		public static void ShiftAllTicks(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}

			// Collects the target's turn and coroutine entries first, then sends shift events and
			// shifts them as one group. This way the timeline is not changed while it is
			// enumerated. A negative amount only moves entries after the current tick; zero or
			// positive amounts move every matching entry.
			var shifts = new List<CombatScriptExtra.TimelineShiftEntry>();
			foreach (var kvPair in runner.Timeline)
			{
				var (moment, ev) = (kvPair.Key, kvPair.Value);
				if (ev.unit == target)
				{
					if (ev.type == TimelineEvent.Type.UnitTurn || ev.type == TimelineEvent.Type.Coroutine)
					{
						if (moment.tick > runner.CurrentTick || amount >= 0)
						{
							shifts.Add(new CombatScriptExtra.TimelineShiftEntry { moment=moment, ev=ev, amount=amount });
						}
					}
				}
			}
			CombatScriptExtra.SendTimelineShiftEvents(runner, shifts);
			var timelineShiftGroup = new CombatRunner.TimelineShiftGroup();
			CombatUnit sourceUnit = use?.user;
			CombatScriptExtra.ShiftListOfTimelineEvents(runner, shifts, sourceUnit, timelineShiftGroup);

			// If the target holds the current turn, its remaining wait is also shifted, within the
			// same group.
			if (runner.CurrentTurnEvent?.unit == target)
			{
				runner.ShiftCurrentTurnWaitTime((int)amount, sourceUnit, timelineShiftGroup);
			}
		}
		[AbilityGameplayHandler("")]
		public static void ShiftNextTurn(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			runner.ShiftNextTurn(target, (int)amount, false, use?.user);
		}

		[AbilityGameplayHandler("")]
		public static void UseAbility(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			runner.DoMove(target, name);
		}
		[AbilityGameplayHandler("")]
		public static void UseAbilityWithAmount(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			// Passes the amount to the new move as a constant expression override.
			runner.DoMove(target, name, amountOverride: new Expression(amount));
		}
		[AbilityGameplayHandler("")]
		public static void ScheduleAbility(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			runner.DoMove(target, name, extraDelay: 0);
		}

		[AbilityGameplayHandler("")]
		public static void RedirectTargetsVersusTargetToSelf(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			CombatScriptExtra.RedirectTargetsVersusTargetToSelf(runner, use.user, target, filters:null);
		}
		[AbilityGameplayHandler("")]
		public static void RedirectTargetsToSelf(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			CombatScriptExtra.RedirectTargetsToSelf(runner, use.user, target, filters:null);
		}
		[AbilityGameplayHandler("")]
		public static void RedirectAllToTarget(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			CombatUnit targetUnit = target;
			if (targetUnit == null)
			{
				return;
			}
			// For each unit on the target's side, the target included, the versus-target redirect
			// is called with the target as self and that unit as the other unit.
			foreach (var unit in runner.units)
			{
				if (unit.side == targetUnit.side)
				{
					CombatScriptExtra.RedirectTargetsVersusTargetToSelf(runner, targetUnit, unit, filters:null);
				}
			}
		}

		[AbilityGameplayHandler("")]
		public static void MoveBackPosition(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			CombatUnit targetUnit = target;
			if (targetUnit == null)
			{
				return;
			}
			// Moves one column further when that stays below playerSize. With playerSize 3, a unit
			// in column 2 stays put.
			var rolCol = runner.PositionToColRow(targetUnit.position);
			if (rolCol.x + 1 < CombatRunner.playerSize)
			{
				rolCol.x++;
				runner.SwapPositions(targetUnit, runner.ColRowToPosition(rolCol));
			}
		}
		[AbilityGameplayHandler("")]
		public static void ShuffleEnemyRows(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			CombatUnit targetUnit = target;
			if (targetUnit == null)
			{
				return;
			}
			// For each column below playerSize on the side opposite the target, a unit in that
			// cell is swapped one column on. If the cell is empty, the unit from the next column
			// is pulled back into it. 1 ^ side flips the lowest bit, so side 0 maps to 1 and 1 to
			// 0.
			for (int c = 0; c < CombatRunner.playerSize; c++)
			{
				UnityEngine.Vector2Int colrow = runner.PositionToColRow(c);
				var unit1 = runner.UnitAtPos(1 ^ targetUnit.side, runner.ColRowToPosition(colrow));
				if (unit1 != null)
				{
					runner.SwapPositions(unit1, runner.ColRowToPosition(colrow + new UnityEngine.Vector2Int(1, 0)));
				}
				else
				{
					var unit2 = runner.UnitAtPos(1 ^ targetUnit.side, runner.ColRowToPosition(colrow + new UnityEngine.Vector2Int(1, 0)));
					if (unit2 != null)
					{
						runner.SwapPositions(unit2, runner.ColRowToPosition(colrow));
					}
				}
			}
		}

		[AbilityGameplayHandler("")]
		public static void MoveTo(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			// The amount is reduced modulo the grid size, so with playerSize 3 and playerRows 2,
			// an amount of 7 gives position 1.
			runner.SwapPositions(target, (int)( amount % (CombatRunner.playerSize * CombatRunner.playerRows) ));
		}
		[AbilityGameplayHandler("")]
		public static void SwapHorizontal(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			UnityEngine.Vector2Int rowCol = runner.PositionToColRow(target.position);
			// The column advances by one and wraps to 0 past the last, so with playerSize 3,
			// column 2 swaps with column 0.
			rowCol.x += 1;
			if (rowCol.x >= CombatRunner.playerSize)
			{
				rowCol.x -= CombatRunner.playerSize;
			}
			runner.SwapPositions(target, runner.ColRowToPosition(rowCol));
		}
		[AbilityGameplayHandler("")]
		public static void SwapVertical(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			UnityEngine.Vector2Int rowCol = runner.PositionToColRow(target.position);
			// Rows wrap the same way, so with playerRows 2, row 1 swaps with row 0.
			rowCol.y += 1;
			if (rowCol.y >= CombatRunner.playerRows)
			{
				rowCol.y -= CombatRunner.playerRows;
			}
			runner.SwapPositions(target, runner.ColRowToPosition(rowCol));
		}

		[AbilityGameplayHandler("")]
		public static void IncreaseStat( AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			// Change stat version
			ChangeStat(use, runner, name, amount, target);
		}
		[AbilityGameplayHandler("")]
		public static void ChangeStat(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			// The amount is added as a change on the named stat, cast to int.
			target.stats.GetStat(name).AddChange((int)amount);
		}
		[AbilityGameplayHandler("")]
		public static void SpawnUnit(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			CombatUnit targetUnit = target;
			int spawnSide = targetUnit.side;
			// Spawns on the target's side only while that side has an empty spot. The arrive
			// animation plays only if a unit and its UI came back.
			if (runner.HasEmptySpot(spawnSide))
			{
				var unit = runner.SpawnUnit(name, spawnSide);
				unit?.ui?.ArriveAnimation();
			}
		}
		[AbilityGameplayHandler("")]
		public static void SpawnUnitWithDelay(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			CombatUnit targetUnit = target;
			int spawnSide = targetUnit.side;
			if (runner.HasEmptySpot(spawnSide))
			{
				// The amount becomes the spawned unit's first turn delay.
				var unit = runner.SpawnUnit(name, spawnSide, firstTurnDelay: (int)amount);
				unit?.ui?.ArriveAnimation();
			}
		}
		[AbilityGameplayHandler("")]
		public static void SpawnOppositeUnit(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			if (target == null)
			{
				return;
			}
			CombatUnit targetUnit = target;
			// Spawns on the side opposite the target, found by flipping the side's lowest bit.
			int spawnSide = 1 ^ targetUnit.side;
			if (runner.HasEmptySpot(spawnSide))
			{
				var unit = runner.SpawnUnit(name, spawnSide);
				unit?.ui?.ArriveAnimation();
			}
		}

		[AbilityGameplayHandler("")]
		public static void InspirationPointReward(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			// Gives unscaled inspiration to the target's character id, with no id when the target
			// is null. Rewards collect in the runner's extraRewards.
			var reward = new Reward();
			reward.resource = "inspirationNoScale";
			reward.target = Reward.RewardTarget.CharacterId;
			reward.amount = (int)amount;
			reward.targetId = target != null ? target.config.id : null;
			runner.extraRewards.Add(reward);
		}

		[AbilityGameplayHandler("")]
		public static void ExtraTrinketReward(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			var reward = new Reward();
			reward.resource = "artifact";
			reward.amount = 1;
			// A single artifact with its range set to 0 to 0.
			reward.rangeLow = reward.rangeHigh = 0;
			runner.extraRewards.Add(reward);
		}

		[AbilityGameplayHandler("")]
		public static void ExtraResourceReward(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			var reward = new Reward();
			// The name is used as the resource id, and the amount as its count.
			reward.resource = name;
			reward.amount = (int)amount;
			runner.extraRewards.Add(reward);
		}

		[AbilityGameplayHandler("")]
		public static void SetRandomTarget(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			// A positive amount overrides the target count on this invocation's own modified copy.
			// Targets are then resolved with no base position and finalized, which sends the
			// targeted event.
			if (amount > 0)
			{
				use.ModifyAbility.targetAmount = new Expression(amount);
			}
			use.targets = runner.resolveTargets(null, SidePos.NewUnset, use.ability, use.user);
			use.FinalizeTargets(runner);
		}

		[AbilityGameplayHandler("")]
		public static void RandomizeTargets(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target)
		{
			// Every coroutine on the timeline whose invocation belongs to the target gets its
			// targets re-resolved with no base position. Each one is finalized, so a targeted
			// event is sent per retargeted invocation.
			foreach (var kvPair in runner.Timeline)
			{
				var (moment, ev) = (kvPair.Key, kvPair.Value);
				if (ev.type == TimelineEvent.Type.Coroutine)
				{
					if (ev.call?.ability != null)
					{
						if (ev.call.user == target)
						{
							var useAbility = ev.call;
							useAbility.targets = runner.resolveTargets(null, SidePos.NewUnset, useAbility.ability, useAbility.user);

							useAbility.FinalizeTargets(runner);
						}
					}
				}
			}
		}
	}
}
