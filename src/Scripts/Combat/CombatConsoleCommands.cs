/*
 * Developer console commands that inspect and change a running combat. Most commands get the
 * combat runner from GetRunner, which finds the scene's UiCombatRunner. Unit arguments come from
 * GetUnitArg, which turns a signed integer into a side and a position. Each command then forwards
 * to a runner, unit or AI method, such as healing, killing, spawning, status effects, AI flags or
 * timeline moves. A few commands work without a runner: loading encounters, setting the time scale
 * and showing a toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviVan.UI;
using CommandTerminal;
using UnityEngine;

namespace NorviVan
{
    public static class CombatConsoleCommands
    {
        /// <summary>
        /// Searches the scene for a UiCombatRunner. If none exists, it issues a terminal error and
        /// returns null so that callers can stop.
        /// </summary>
        private static UiCombatRunner GetUIRunner()
        {
            var ui = UnityEngine.Object.FindObjectOfType<UiCombatRunner>();
            if (ui == null)
                Terminal.Shell.IssueErrorMessage("Combat runner not found");
            return ui;
        }

        private static UiCombatRun GetRunner()
        {
            var ui = GetUIRunner();
            // Unity's object truth test is false both for null and for a destroyed object, so
            // either case returns null.
            if (ui)
                return ui.runner;
            return null;
        }

        /// <summary>
        /// The sign of p picks the side, and the positions are 1-based. For example, p=2 gives side
        /// 0 at position 1, and p=-1 gives side 1 at position 0. If no unit matches, it logs a
        /// warning and returns null.
        /// </summary>
        private static CombatUnit GetUnit(CombatRunner runner, int p)
        {
            var side = p >= 0 ? 0 : 1;
            var position = p >= 0 ? p - 1 : -p - 1;
            foreach (var unit in runner.units)
                if (unit.side == side && unit.position == position)
                    return unit;
            Debug.LogWarning($"Unit {p} not found");
            return null;
        }

        [RegisterCommand(Help = "Heal player or enemy unit")]
        private static void HealUnit(int p, int amount)
        {
            // This command takes a raw int, so it resolves the runner and the unit itself. It
            // stops without a message of its own when either is null.
            var runner = GetRunner();
            if (runner == null)
                return;
            var unit = GetUnit(runner, p);
            if (unit == null)
                return;
            runner.HealUnit(unit, amount);
        }

        // typed units are supported too
        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void Heal2(CombatRunner runner, CombatUnit unit, int amount)
        {
            // The runner and the unit arrive already resolved by the TerminalArg providers named
            // on the method.
            runner.HealUnit(unit, amount);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        public static void HealAll(CombatRunner runner, int side = -1)
        {
            // A side of -1 selects units on both sides. Each selected unit is healed by its own
            // maxHealth.
            foreach (var unit in runner.units)
                if (side == -1 || unit.side == side)
                    runner.HealUnit(unit, unit.maxHealth);
        }

        private static CombatUnit GetUnitArg(CommandArg arg)
        {
            // can't handle "p1/e2" strings, only ints
            var number = arg.Int;
            // If reading the int already issued an error, it returns null so that no second error
            // is reported.
            if (Terminal.IssuedError)
                return null; // don't issue another error
            // The runner is looked up again here, because an argument provider does not receive
            // the other arguments.
            return GetUnit(GetRunner(), number);
        }

        [RegisterCommand(Help = "Make the unit use ability, doesn't affect timeline, anyone can use any abilty.")]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void OutOfTurnAbility(
            CombatRunner runner, CombatUnit unit, string abililtyId, int target = 0)
        {
            // Uses abilityById, so any ability will work, not only from timeline or player deck
            if (!runner.data.AbilityById.TryGetValue(abililtyId, out var ability))
            {
                // The ability id is matched against all known abilities, so a missing id is the
                // only case rejected here.
                Terminal.Shell.IssueErrorMessage($"Ability '{abililtyId}' not found");
                return;
            }

            List<CombatUnit> targets = null;
            CombatUnit targetUnit = null;
            // A target of 0 means no explicit target, so null is passed as the target list. Any
            // other value uses the same signed encoding as GetUnit, so -2 targets the second enemy
            // slot.
            if (target != 0)
            {
                targetUnit = GetUnit(runner, target);
                if (targetUnit == null)
                    return;
                targets = new List<CombatUnit>() {targetUnit};
            }

            runner.DoMove(unit, ability, targets, true, -1, (Expression)null);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void DamageUnit(CombatRunner runner, CombatUnit unit, int amount)
        {
            runner.DamageUnit(unit, amount);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void Kill(CombatRunner runner, CombatUnit unit)
        {
            runner.Kill(unit);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        private static void KillAllEnemies(CombatRunner runner)
        {
            // The loop walks backwards, so the indices still left to visit stay valid if Kill
            // removes units from the list.
            for (var i = runner.units.Count - 1; i >= 0; i--)
                if (runner.units[i].side == 1)
                    runner.Kill(runner.units[i]);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        private static void Win(CombatRunner runner)
        {
            // Enemies are killed first, so the end check that follows sees a field without side-1
            // units.
            KillAllEnemies(runner);
            runner.EndBasedOnRemainingUnits();
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        private static void SpawnUnit(CombatRunner runner, string id, int side = 1, int position = -1)
        {
            // Any side outside 0..1 is forced to the nearest end, so 5 becomes 1 and -3 becomes 0.
            side = Mathf.Clamp(side, 0, 1);
            var unit = runner.SpawnUnit(id, side, position, true);
            // The spawn can return null, and the arrival animation plays only for a unit that was
            // created.
            unit?.ui.ArriveAnimation();
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void ApplyStatusEffect(CombatRunner runner, CombatUnit unit, string effect, int amount = 1)
        {
            // The effect is attributed to an AbilityInvocation built from null and the unit, with
            // that unit as its only target.
            runner.AddStatusEffect(unit, effect, new AbilityInvocation(null, unit, new List<CombatUnit>() { unit }), amount);
        }
        
        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void ReduceStatusEffect(CombatRunner runner, CombatUnit unit, string effectId, int amount = 1)
        {
            var effect = unit.GetStatusEffect(effectId);
            // A unit without this effect leaves the command doing nothing, with no message.
            if(effect == null)
                return;
            runner.ReduceEffect(unit, effect, amount);
        }
        
        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void RemoveStatusEffect(CombatRunner runner, CombatUnit unit, string effectId)
        {
            var effect = unit.GetStatusEffect(effectId);
            if(effect == null)
                return;
            runner.RemoveStatusEffect(unit, effect);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        public static void Focus(CombatRunner runner, CombatUnit unit, int amount = 1)
        {
            // Runs the named effect "cw.focus_combined" with the amount wrapped in an Expression,
            // for the given unit.
            runner.DoEffect("cw.focus_combined", new Expression(amount), null, unit, null);
        }

        [RegisterCommand(Help = "Load encounter describing set of combat units. Use filename from Encounters folder without path or extension.")]
        private static void LoadEncounter(string path, string playerEncounter = null)
        {
            Debug.Log("Debug loading encouinter " + path);
            SingletonTemplate<SceneSwitcher>.instance.SwitchScene(SceneSwitcher.COMBAT_SCENE);
            // The encounter names are stored in the static CombatSetup.nextConfig, which is where
            // the combat scene's setup picks them up.
            CombatSetup.nextConfig = new CombatSetup.SetupConfig()
                {notEmpty = true, encounter = path, playerEncounter = playerEncounter};
        }

        [RegisterCommand(Help = "Load enemies from encounter, doesn't affect rest of current combat state")]
        private static void LoadEnemies(string path)
        {
            Debug.Log("Debug loading encouinter " + path);
            var combatSetup = UnityEngine.Object.FindObjectOfType<CombatSetup>();
            // The encounter name is checked against the game's combat data first, so an unknown
            // name only prints a message.
            if (CombatSetup.GetEncounter(path, SingletonTemplate<GameData>.instance.combatData) == null)
            {
                MonoBehaviour.print("encounter not found");
                return;
            }

            combatSetup.LoadEncounterEnemies(path);
        }

        [RegisterCommand(Help = "Reload abilies and other combat data from DevTestData.xml")]
        [TerminalArg("GetUIRunner")]
        private static void ReloadData(UiCombatRunner io)
        {
        }

        [RegisterCommand(Help = "Change combat background.",
            Hint = "ChangeBackground Bus3\nWill search in Prefabs/Combat/Background/[name]")]
        [TerminalArg("GetUIRunner")]
        private static void ChangeBackground(UiCombatRunner io, string name)
        {
            // The name is handed straight to LoadBackground. The command hint gives the prefab
            // folder it is searched in.
            io.LoadBackground(name);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        private static void DumpTimeline(CombatRunner runner)
        {
            runner.DumpState();
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        public static void DumpUnits(CombatRunner runner)
        {
            foreach (var unit in runner.units)
            {
                // Logs side:position, current and maximum health, and the config id. The
                // null-conditionals keep a unit without a config from throwing here.
                Debug.Log($"Unit {unit.side}:{unit.position} {unit.health}/{unit.maxHealth} {unit?.config?.id}");
                // Each status effect is listed under its unit as its id and its amount.
                foreach ((string id, StatusEffect e) in unit.statusEffect.items)
                    Debug.Log($"    {id} {e.Amount}");
            }
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        public static void TriggerFieldChange(CombatRunner runner)
        {
            // Fires a FieldChangeEvent through the runner's event system, with the runner as
            // sender.
            runner.events.SendEvent(runner, new FieldChangeEvent());
        }

        [RegisterCommand(Help = "Enable or disable AI for whole combat")]
        [TerminalArg(nameof(GetRunner))]
        private static void AiEnable(CombatRunner runner, bool enabled)
        {
            // This flag is for the whole combat. UnitAI sets the flag of a single unit instead.
            runner.aiEnabled = enabled;
        }

        [RegisterCommand(Help = "Enable or disable AI for both sides")]
        [TerminalArg(nameof(GetRunner))]
        private static void FullAi(CombatRunner runner, bool enabled)
        {
            runner.fullAI = enabled;
        }

        [RegisterCommand(Help = "Enable or disable AI for single unit")]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void UnitAI(CombatRunner runner, CombatUnit unit, bool enabled)
        {
            unit.aiEnabled = enabled;
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void AIthoughts(CombatRunner runner, CombatUnit unit)
        {
            unit.ai?.DumpThoughts(runner, unit);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void SetAIState(CombatRunner runner, CombatUnit unit, int state)
        {
            // Only a StatemachineAI accepts a state number. Units with another AI, or with no AI,
            // are left unchanged.
            if (unit.ai is StatemachineAI ai)
                ai.SetState(state);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void MoveUnit(CombatRunner runner, CombatUnit unit, int position)
        {
            // Target positions are zero-based, from 0 to 3, unlike the 1-based unit argument. So
            // moving to the first slot is position 0.
            var count = 4;
            if (position < 0 || position >= count)
            {
                Terminal.Shell.IssueErrorMessage("Bad target position, should be in range [0, {0})", count);
                return;
            }

            runner.SwapPositions(unit, position);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void SwapTurns(CombatRunner runner, CombatUnit a, CombatUnit b)
        {
            // Both units are resolved independently by GetUnitArg, from the second and the third
            // console arguments.
            runner.SwapTurns(a, b);
        }

        [RegisterCommand]
        private static void SetTimeScale(float scale)
        {
            // Both ends of the range are allowed. A scale of 0 stops Unity's scaled time, and 1 is
            // normal speed.
            if (scale < 0 || scale > 100)
            {
                Terminal.Shell.IssueErrorMessage("Scale outside allowed range [0, 100]");
                return;
            }

            Time.timeScale = scale;
        }

        [RegisterCommand]
        private static void ShowToast(string message)
        {
            // The null-conditional makes this do nothing when no CombatUIInteractions instance is
            // present.
            SceneSingleton<CombatUIInteractions>.instance?.toast.ShowText(message);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        private static void EffectCountTest(CombatRunner runner, int count = 5)
        {
            string[] ids = {"bleed", "poison", "renew", "cw.reciprocation", "cw.carnage_boost",
                "cw.masochism", "cw.push_through", "cw.toxic_reprisal", "cw.confused", "cw.weakened", "cw.vulnerable",
                "cw.distracted", "cw.resist_doom", "cw.push_through", "cw.bloodshed"};
            // The first count ids are added, capped at the array length, to every unit with amount
            // 1. For example, count=3 adds bleed, poison and renew to each unit.
            for (int i = 0; i < count && i < ids.Length; i++)
                foreach (var unit in runner.units)
                    runner.AddStatusEffect(unit, ids[i], new AbilityInvocation(null, unit, new List<CombatUnit>() {unit}), 1);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        public static void RunNamedEffect(CombatRunner runner, CombatUnit unit, string effectName, long amount = 1)
        {
            // Runs any effect by name on the unit, with the amount wrapped in an Expression.
            runner.DoEffect(effectName, new Expression(amount), null, unit, null);
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        public static void AddCombatArtifact(CombatRunner runner, string artifactName)
        {
            // The artifact is found by id in the combat data and added to the runner as a system.
            // An unknown id only prints a message.
            var trinket = runner.data.artifacts.ItemById(artifactName);
            if (trinket != null)
            {
                runner.AddSystem(trinket);
                return;
            }

            MonoBehaviour.print($"Trinket not found!");
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        public static void PrintGlobalCombatsystems(CombatRunner runner)
        {
            // Prints each global system's id and its current amount.
            foreach ((string id, StatusEffect effect) system in runner.globalSystems.items)
                MonoBehaviour.print($"'{system.id}': {system.effect.Amount}");
        }

        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void ChangeStatCombat(CombatRunner runner, CombatUnit target, string statName, int amount)
        {
            target.stats.GetStat(statName).AddChange(amount);
        }
        
        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        [TerminalArg(nameof(GetUnitArg))]
        private static void ShiftAllTicks(CombatRunner runner, CombatUnit target, int amount)
        {
            // Delegates to the ability handler for the given unit and amount, passing null for its
            // other three arguments.
            CombatAbilityHandlers.ShiftAllTicks(null, runner, null, amount, target);
        }
        
        [RegisterCommand]
        [TerminalArg(nameof(GetRunner))]
        private static void Wait(CombatRunner runner, int amount)
        {
            // A negative amount is ignored without a message.
            if (amount < 0)
                return;
            if (runner.UnitWithCurrentTurn() == null)
            {
                Terminal.Shell.IssueErrorMessage("No active turn");
                return;
            }

            // The ability preview is stopped before the wait move is made for the unit whose turn
            // it is.
            SceneSingleton<CombatUIInteractions>.instance.events.SendEvent<AbilityPreviewStop>(null, null);
            // The wait length is passed to the "cw.wait1" move as an Expression.
            runner.DoMove(runner.UnitWithCurrentTurn(), "cw.wait1", true, false, -1, new Expression(amount), null);
        }
        
        
    }

}
