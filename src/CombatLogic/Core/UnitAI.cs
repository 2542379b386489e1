/*
 * Defines the contract for unit AI: choosing a buff and a move, and dumping its reasoning. It also
 * defines a factory base, UnitAiConfig, that clones configuration and creates an AI per unit. The
 * shared ChooseTargets helper ranks the potential targets of an ability by a preference and keeps
 * the number that the ability's targeting selects.
 */
using System.Collections.Generic;

namespace NorviVan {

	public interface UnitAI {
		StatusEffectConfig ChooseBuff(CombatRunner runner, CombatUnit unit);
		Move ChooseMove(CombatRunner runner, CombatUnit unit);
		void DumpThoughts(CombatRunner runner, CombatUnit unit);

		/// <summary>
		/// Returns null when the unit or the ability is null, or when the ability needs no manual
		/// targeting. Otherwise it sorts the potential targets and cuts the list to the amount that
		/// Targeting reports.
		/// </summary>
		public static List<CombatUnit> ChooseTargets(CombatRunner runner, CombatUnit unit, CombatAbility ability, TargetPreference strategy, Expression scoringFunc = null) {
			if (unit == null || ability == null) {
				return null;
			}
			if (!runner.NeedManualTargeting(unit, ability)) {
				return null;
			}
			var invocation = new AbilityInvocation(ability, unit);
			var amount = Targeting.AmountTargetsToSelect(runner, invocation);
			List<CombatUnit> potential = runner.PotentialTargets(unit, ability);
			switch (strategy) {
				case TargetPreference.MinHealth: {
					potential.Sort((x, y) => x.health.CompareTo(y.health));
					potential.RemoveRange(amount, potential.Count - amount);
					return potential;
				}
				case TargetPreference.MinHealthP: {
					potential.Sort((x, y) => {
						// Counts the cw.protection status amount as extra health.
						var a = x.health + x.StatusAmount("cw.protection");
						var b = y.health + y.StatusAmount("cw.protection");
						return a.CompareTo(b);
					});
					potential.RemoveRange(amount, potential.Count - amount);
					return potential;
				}
				case TargetPreference.MaxHealth: {
					potential.Sort((x, y) => -(x.health.CompareTo(y.health)));
					potential.RemoveRange(amount, potential.Count - amount);
					return potential;
				}
				case TargetPreference.MinScore:
				case TargetPreference.MaxScore: {
					var scores = new Dictionary<CombatUnit, long>();
					// TARGET is the acting unit and TARGET2 the candidate; MaxScore negates each
					// score, so the ascending sort puts the highest score first. The defaults
					// passed to Int are 1000 for MinScore and 0 for MaxScore.
					var ctx = runner.ExpressionContext(invocation, true);
					ctx.Add("TARGET", unit);
					if (strategy == TargetPreference.MinScore) {
						foreach (var target in potential) {
							ctx.variables["TARGET2"] = target;
							scores[target] = scoringFunc.Int(ctx, 1000);
						}
					} else {
						foreach (var target in potential) {
							ctx.variables["TARGET2"] = target;
							scores[target] = -scoringFunc.Int(ctx, 0);
						}
					}
					potential.Sort((x, y) => scores[x].CompareTo(scores[y]));
					potential.RemoveRange(amount, potential.Count - amount);
					return potential;
				}
				case TargetPreference.Random:
				default: {
					runner.random.RandomChoice(potential, amount);
					return potential;
				}
			}
		}

		/// <summary>
		/// An ability paired with its chosen targets.
		/// </summary>
		public struct Move {
			public CombatAbility ability;
			public List<CombatUnit> targets;
		}
	}

	public abstract class UnitAiConfig : System.ICloneable {
		public abstract object Clone();
		public abstract UnitAI MakeAi(CombatRunner runner, CombatUnit unit);
	}
}
