/*
 * Gives a unit an AI that acts at random, and defines the config that creates it. ChooseBuff picks
 * a uniformly random focus buff from the runner's options, or returns null when there are none.
 * ChooseMove returns an empty move when the unit has no ability list. It walks forward when the
 * position two below the unit's own on its side is empty. Otherwise it picks a random ability name
 * and random targets, and it logs a warning and returns an empty move if the name is unknown.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorviVan
{
    public class RandomAI : UnitAI
    {
        public StatusEffectConfig ChooseBuff(CombatRunner runner, CombatUnit unit)
        {
            var options = runner.PotentialFocusBuffs(unit);
            return options.Count > 0 ? Util.RandomElement<StatusEffectConfig>(options, null) : null;
        }

        public void DumpThoughts(CombatRunner runner, CombatUnit unit)
        {

        }

        public UnitAI.Move ChooseMove(CombatRunner runner, CombatUnit unit)
        {
            UnitAI.Move failResult = default(UnitAI.Move);
            // If automatic move generation is not enabled, don't try to make a move.
            if ((object)unit.abilities == null)
            {
                return failResult;
            }

            // move forward if there's space ahead
            if (unit.position >= 2 && runner.UnitAtPos(unit.side, unit.position - 2) == null)
            {
                failResult.ability = runner.data.AbilityById.GetValueOrDefault("cw.walk_forward");
                return failResult;
            }

            string abilityName = Util.RandomElement<string>(unit.abilities);
            CombatAbility ability = runner.data.AbilityById.GetValueOrDefault(abilityName);
            if (ability == null)
            {
                UnityEngine.Debug.LogWarning("AI trying to to use nonexisting ability '" + abilityName + "'");
                return failResult;
            }
            return new UnitAI.Move
            {
                targets = UnitAI.ChooseTargets(runner, unit, ability, TargetPreference.Random, null),
                ability = ability
            };
        }
    }

    [XmlType("RandomAI")]
    public class RandomAIConfig : UnitAiConfig
    {
        public override object Clone()
        {
            return new RandomAIConfig();
        }

        public override UnitAI MakeAi(CombatRunner runner, CombatUnit unit)
        {
            return new RandomAI();
        }
    }
}
