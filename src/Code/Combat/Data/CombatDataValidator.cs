/*
 * Checks loaded combat content for missing ids, duplicates, dangling references and malformed
 * expressions. It reports problems through the inherited result instead of throwing; the one
 * exception is a callback type that lacks its event type field. Validate is the entry point: it
 * checks ability and effect ids, then named and status effects, and then, depending on the
 * validation level, systems, units and encounters. Each checker builds an expression context
 * declaring the variables its expressions may use, such as the constants block under "c", and
 * passes it down through nested effects. Cross-references to abilities, status effects, units and
 * named effects are mostly resolved only at the Full level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NorviVan
{
    public class CombatDataValidator : ContentValidator
    {
        /// <summary>
        /// Content being checked; its lookup tables (AbilityById, StatusEffectById, EffectById,
        /// units, artifacts) answer the cross-reference checks.
        /// </summary>
        private CombatData data;
        /// <summary>
        /// Created only at Full level and loaded with the built-in handlers, so gameplay call names
        /// can be checked against real handlers; at lower levels it stays null and that check is
        /// skipped.
        /// </summary>
        private CombatRunner runner;

        public CombatDataValidator(CombatData data, ValidationAmount level, IErrorReporter errorReporter, IResourceSource resourceSource = null) : base(level, errorReporter, resourceSource)
        {
            this.data = data;
            if (level >= ValidationAmount.Full)
            {
                runner = new CombatRunner();
                CombatAbilityHandlers.RegisterAllBuiltinHandlers(runner);
            }
        }

        public bool Validate()
        {
            if (level == ValidationAmount.None)
                return true;

            // One set serves both id checks and is cleared in between, so an ability and an effect
            // may share an id without being reported.
            var ids = new HashSet<string>();
            foreach (var ability in data.abilities)
            {
                // An ability with a missing or repeated id is reported as fatal and skipped, so
                // only the first ability with a given id has its contents validated.
                if (string.IsNullOrEmpty(ability.id))
                {
                    result.Fatal($"Combat ability without id", data.rootContext);
                    continue;
                }
                if (ids.Contains(ability.id))
                {
                    result.Fatal($"Duplicate ability id", ability);
                    continue;
                }
                ids.Add(ability.id);
                ValidateAbility(data, ability);

            }
            ids.Clear();

            // Unlike abilities, effects with a missing or duplicate id are still recorded and not
            // skipped; a duplicate is an error rather than fatal, and every named effect is still
            // checked in full below.
            foreach (var effect in data.effects)
            {
                if (string.IsNullOrEmpty(effect.id))
                {
                    result.Fatal($"Combat effect without id", data.rootContext);
                }
                if (ids.Contains(effect.id))
                {
                    result.Error($"Duplicate effect id", effect);
                }
                ids.Add(effect.id);
            }

            // Named and status effects are checked at every level above None, before the Schema
            // cutoff.
            ValidateNamedEffects(data);
            ValidateStatusEffects(data);

            // Below Schema, systems, units and encounters are left unchecked.
            if (level < ValidationAmount.Schema)
                return result.Good();

            // Systems and artifacts are checked only at Full, because their ids must resolve to
            // status effects.
            if (level >= ValidationAmount.Full)
            {
                ValidateSystems();
            }

            ValidateUnits();
            ValidateEncounters();

            return result.Good();
        }

        /// <summary>
        /// Marks the validator's default expression context as a combat context.
        /// </summary>
        protected override ExprValidContext DefaultExprValidContext()
        {
            return new ExprValidContext { combat = true };
        }

        private void ValidateAbility(CombatData data, CombatAbility ability)
        {
            // Both delays are evaluated once without any variables. Zero for both requires the
            // instant flag, and a positive value for either forbids it. For example, delay 0 and
            // delayAfter 0 without instant is an error, and delay 2 with instant is an error; a
            // negative result triggers neither check.
            long delay = ability.delay.Int(null, 10, false);
            long delayAfter = ability.delayAfter.Int(null, 10, false);
            if (delay == 0 && delayAfter == 0 && !ability.instant)
            {
                result.Error("Ability has 0 delays but not marked as instant", ability);
            }
            if ((delay > 0 || delayAfter > 0) && ability.instant)
            {
                result.Error("Ability marked as instant but has delays", ability);
            }

            // One context is shared by every phase, text and expression of this ability; it
            // exposes the ability's constants block as "c" so references into it can be checked.
            ExprValidContext abilityContext = new ExprValidContext();
            abilityContext.varOverrides["c"] = new ExprValueState() { category = Expression.Value.Type.Object, type = typeof(ConstantBlock), value=ability.constants };
            ValidateAbilityPhase(data, ability, ability.prepare, abilityContext);
            ValidateAbilityPhase(data, ability, ability.attack, abilityContext);
            ValidateAbilityPhase(data, ability, ability.hit, abilityContext);
            ValidateAbilityPhase(data, ability, ability.cleanup, abilityContext);
            ValidateAbilityPhase(data, ability, ability.windup, abilityContext);
            ValidateAbilityPhase(data, ability, ability.failed, abilityContext);

            // Upgrades must name known abilities, which is checked only at Full.
            ValidateSkillList(ability.upgrades, ability);

            ValidateLocalizedMessage(ability.description, ability, abilityContext);
            ValidateLocalizedMessage(ability.name, ability, abilityContext);

            ValidateExprBasic(ability.targetAmount, ability, abilityContext);
            ValidateExprBasic(ability.delay, ability, abilityContext);
            ValidateExprBasic(ability.delayAfter, ability, abilityContext);
            ValidateExprBasic(ability.amount, ability, abilityContext);
            ValidateExprBasic(ability.repeat, ability, abilityContext);

            ValidateConstants(ability.constants, ability);

            // Target filter conditions are checked without the ability context, so "c" is not
            // declared for them.
            if (ability.targetFilter != null)
            {
                foreach (var condition in ability.targetFilter.conditions)
                    ValidateExprBasic(condition, ability);
            }
        }

        /// <summary>
        /// Checks a phase's condition and each of its effects with the ability's context; nested
        /// branching effects are followed by ValidateEffect.
        /// </summary>
        private void ValidateAbilityPhase(CombatData data, CombatAbility ability, AbilityPhase phase, ExprValidContext exprContext)
        {
            ValidateExprBasic(phase.condition, ability, exprContext);
            foreach (AbilityEffect effect in phase.effects)
            {
                ValidateEffect(data, effect, ability, exprContext);
            }
        }

        private void ValidateUnits()
        {
            foreach (CombatUnitConfig unit in data.units.items)
            {
                ValidateUnit(unit);
            }
        }

        /// <summary>
        /// Accepts a null list. Each entry must be a known ability id, but only at Full, so at
        /// lower levels the loop reports nothing.
        /// </summary>
        private void ValidateSkillList(string[] skills, PluginObject context)
        {
            if (skills == null)
                return;

            foreach (string skill in skills)
            {
                if (level >= ValidationAmount.Full && !data.AbilityById.ContainsKey(skill))
                {
                    result.Error($"Unrecognized skill '{skill}'", context);
                }
            }
        }

        private void ValidateUnit(CombatUnitConfig unit) 
        { 
            // The prefab check needs Schema level and a resource source; without a source, prefabs
            // are not looked up.
            if (level >= ValidationAmount.Schema && resources!= null)
            {
                this.ValidatePrefab(unit.visuals?.prefab, true, "prefab", unit);
            }
            if (level >= ValidationAmount.Full)
            { 
                ValidateUnitRefs(unit);
            }
            // Initial effect amount expressions are checked at every level that reaches units,
            // while the effect names are resolved only at Full.
            if (unit.initialEffects != null)
            {
                foreach (StatusEffectApplication app in unit.initialEffects)
                {
                    if (level >= ValidationAmount.Full && !data.StatusEffectById.ContainsKey(app.name))
                    {
                        result.Error($"Unrecognized status effect '{app.name}'", unit);
                    }
                    ValidateExprBasic(app.amount, unit);
                }
            }
        }

        /// <summary>
        /// Resolves every name a unit points at and is called only at Full. focusBuffs is iterated
        /// without a null check, so it must be non-null here.
        /// </summary>
        private void ValidateUnitRefs(CombatUnitConfig unit)
        {
            ValidateSkillList(unit.skills, unit);
            ValidateSkillList(unit.baseSkills, unit);
            ValidateSkillList(unit.unlockableBaseSkills, unit);
            foreach(var buff in unit.focusBuffs)
            {
                if (!data.StatusEffectById.ContainsKey(buff))
                {
                    result.Error($"Unrecognized focus buff '{buff}'", unit);
                }
            }

            ValidateAI(unit.ai, unit);


            // Progress unlocks are checked by type: ability keys against abilities, trinket keys
            // against the artifact mapping. Memorabilia, character and any other type pass
            // unchecked.
            var unlocks = unit?.lore?.persistentUnlocks;
            if (unlocks != null)
            {
                foreach (var unlock in unlocks.progressLevels)
                {
                    switch (unlock.unlockType)
                    {
                        case "memorabilia":
                            continue;
                        case "character":
                            continue;
                        case "ability":
                            if (!data.AbilityById.ContainsKey(unlock.unlockKey))
                            {
                                result.Error($"Unrecognized skill '{unlock.unlockKey}' referenced by unit unlocks", unit);
                            }
                            continue;
                        case "trinket":
                            if (!data.artifacts.Mapping.ContainsKey(unlock.unlockKey))
                            {
                                result.Error($"Unrecognized trinket '{unlock.unlockKey}' referenced by unit unlocks", unit);
                            }
                            continue;
                        default:
                            continue;
                    }
                }
            }
        }

        /// <summary>
        /// The state table must have at least one state and a state with key 0, which is the
        /// initial state. Every choice in every state and in the default focus buff strategy is
        /// then checked through the local functions below.
        /// </summary>
        private void ValidateStatemachineAI(StatemachineAiConfig ai, PluginObject context)
        {
            if (ai.states.Count() <= 0)
            {
                result.Error($"Missing states in AI", context);
            }
            if (!ai.states.ContainsKey(0))
            {
                result.Error($"Missing initial AI state", context);
            }

            // One context is shared by all choices. "random" and "ai" are added to it just before
            // the states are walked, and "TARGET2" only around a single expression.
            ExprValidContext exprContext = new ExprValidContext();
            
            void CheckChoice(StatemachineAiConfig.Choice choice, bool ability)
            {
                // A negative next state is not looked up, so only non-negative values must name an
                // existing state.
                if (choice.nextState >= 0 && !ai.states.ContainsKey(choice.nextState))
                {
                    result.Error($"Invalid AI next state '{choice.nextState}'", context);
                }
                ValidateExprBasic(choice.condition, context, exprContext);
                ValidateExprBasic(choice.weight, context, exprContext);
                // The action name and target preference checks run only at Full.
                if (choice.action != null && level >= ValidationAmount.Full)
                {
                    if (ability)
                    {
                        if (!data.AbilityById.ContainsKey(choice.action))
                        {
                            result.Error($"Unrecognized ability '{choice.action}'", context);
                        }

                        // TARGET2 is declared only for the preferred target score and removed
                        // right after, so condition and weight expressions of this and later
                        // choices do not see it.
                        exprContext.varOverrides.Add("TARGET2", ExprValueState.FromType(typeof(CombatUnit)));
                        ValidateExprBasic(choice.preferredTargetScore, context, exprContext);
                        exprContext.varOverrides.Remove("TARGET2");

                        // Errors when exactly one of the two holds: a MinScore or MaxScore
                        // preference without a score expression, or a score expression with any
                        // other preference.
                        if ((choice.preferredTarget == TargetPreference.MinScore || choice.preferredTarget == TargetPreference.MaxScore)
                            != (choice.preferredTargetScore != null))
                        {
                            result.Error($"prefferedTarget set to score, but score expression is empty", context);
                        }
                    }
                    else
                    {
                        // Focus buff choices name a status effect; a score or a non-Enemy
                        // preference has no effect here and only produces a warning.
                        if (!data.StatusEffectById.ContainsKey(choice.action))
                        {
                            result.Error($"Unrecognized focus buff '{choice.action}'", context);
                        }

                        if (choice.preferredTargetScore != null)
                        {
                            result.Warn($"prefferedTargetScore ignored in focus buff choice", context);
                        }
                        if (choice.preferredTarget != TargetPreference.Enemy)
                        {
                            result.Warn($"prefferedTarget ignored in focus buff choice", context);
                        }
                    }

                }
            }

            // A state's ordinary choices are checked as abilities, and its focus buff choices as
            // status effects.
            void CheckState(StatemachineAiConfig.State state)
            {
                foreach (var choice in state.choices)
                {
                    CheckChoice(choice, true);
                }

                CheckFocusBuff(state.focusBuffs);
            }

            void CheckFocusBuff(StatemachineAiConfig.FocusBuffConfig focusConfig)
            {
                // A state or AI without a focus buff config is allowed.
                if (focusConfig == null)
                    return;

                foreach (var choice in focusConfig.choices)
                {
                    CheckChoice(choice, false);
                }
            }

            // These are added after the local functions are declared but before any of them runs,
            // so every choice sees both variables.
            exprContext.varOverrides.Add("random", ExprValueState.FromType(typeof(IRandomGenerator)));
            exprContext.varOverrides.Add("ai", ExprValueState.FromType(typeof(StatemachineAI)));

            foreach (var state in ai.states)
            {
                CheckState(state.Value);
            }

            CheckFocusBuff(ai.defaultFocusBuffStrategy);
        }

        /// <summary>
        /// Only state machine AIs are checked; a null AI or any other AI type passes.
        /// </summary>
        private void ValidateAI(UnitAiConfig ai, PluginObject context)
        {
            if (ai == null) 
                return;
            if (ai is StatemachineAiConfig statemachine)
            {
                ValidateStatemachineAI(statemachine, context);
            }
        }

        /// <summary>
        /// Condition and target expressions are checked for every effect type; the type-specific
        /// part then checks the effect's own expressions and the name it refers to.
        /// </summary>
        private void ValidateEffect(CombatData data, AbilityEffect effect, PluginObject context, ExprValidContext exprContext = null)
        {
            ValidateExprBasic(effect.condition, context, exprContext);
            ValidateExprBasic(effect.targetExpr, context, exprContext);

            if (effect is GameplayEffectCall call)
            {
                ValidateExprBasic(call.amount, context, exprContext);

                // Needs a runner, which exists only when the constructor ran at Full.
                if (level >= ValidationAmount.Runtime && runner != null && !runner.HasGamemplayHandler(call.id))
                {
                    result.Error($"Unrecognized function name '{call.id}'", context);
                }

                // The meaning of call.name depends on the function: an ability, a status effect, a
                // stat or a unit id. Other function ids get no name check.
                switch (call.id)
                {
                    case "UseAbility":
                    case "ScheduleAbility":
                        if (level >= ValidationAmount.Full && !data.AbilityById.ContainsKey(call.name))
                        {
                            result.Error($"Unrecognized ability '{call.name}'", context);
                        }
                        break;
                    case "StatusEffect":
                    case "ReduceStatusEffect":
                    case "RemoveStatusEffect":
                    case "SetStatusEffect":
                        if (level >= ValidationAmount.Full && !data.StatusEffectById.ContainsKey(call.name))
                        {
                            result.Error($"Unrecognized status effect '{call.name}'", context);
                        }
                        break;
                    case "IncreaseStat":
                        // Stat names are checked against the default stat list at any level,
                        // unlike the other name checks.
                        if (!BaseStats.DEFAULT_STATS.List.ContainsKey(call.name))
                        {
                            result.Error($"Unrecognized stat '{call.name}'", context);
                        }
                        break;
                    case "SpawnUnitWithDelay":
                    case "SpawnUnit":
                    case "SpawnOppositeUnit":
                        if (level >= ValidationAmount.Full && data.units.ItemById(call.name) == null)
                        {
                            result.Error($"Unrecognized unit '{call.name}'", context);
                        }
                        break;
                    default:
                        return;
                }
            }
            else if (effect is EffectReference reference)
            { 
                ValidateExprBasic(reference.amount, context, exprContext);
                if (level >= ValidationAmount.Full && !data.EffectById.ContainsKey(reference.id))
                {
                    result.Error($"Unrecognized named effect '{reference.id}'", context);
                }
            }
            else if (effect is ExprEvalCall apply)
            {
                ValidateExprBasic(apply.expr, context, exprContext);
            }
            else if (effect is AbilityAnimationEffect anim)
            {
                ValidateExprBasic(anim.amount, context, exprContext);
            }
            else if (effect is BranchingEffect branching)
            {
                ValidateExprBasic(branching.branchValue, context, exprContext);
                // Child effects of every branch are checked recursively, with the same expression
                // context and error context.
                foreach (var branch in branching.branches)
                {
                    foreach (var childEffect in branch.effects)
                    {
                        ValidateEffect(data, childEffect, context, exprContext);
                    }
                }
            }
        }

        /// <summary>
        /// Named effects are checked without a specific expression context.
        /// </summary>
        private void ValidateNamedEffects(CombatData data)
        {
            foreach (NamedEffect eff in data.effects)
            { 
                foreach (var effect in eff.effects)
                {
                    ValidateEffect(data, effect, eff);
                }
            }
        }
        private void ValidateStatusEffects(CombatData data)
        {
            foreach (StatusEffectConfig effect in data.statusEffects)
            { 
                ValidateStatusEffect(effect);
            }
        }

        private void ValidateStatusEffect(StatusEffectConfig statusEffect)
        {
            // Names and descriptions see "c" and "effectTarget". "event" is added afterwards as an
            // untyped value, so among these checks only the constants see it.
            var effExprContext = new ExprValidContext();
            effExprContext.varOverrides["c"] = new ContentValidator.ExprValueState { category = Expression.Value.Type.Object, type = typeof(ConstantBlock), value = statusEffect.constants };
            effExprContext.varOverrides["effectTarget"] = new ContentValidator.ExprValueState { category = Expression.Value.Type.Object, type = typeof(CombatUnit) };
            ValidateLocalizedMessage(statusEffect.description, statusEffect, effExprContext);
            ValidateLocalizedMessage(statusEffect.name, statusEffect, effExprContext);
            effExprContext.varOverrides["event"] = new ContentValidator.ExprValueState { category = Expression.Value.Type.Object, type = typeof(ContentValidator.ExprValueState.AnyType)};

            ValidateConstants(statusEffect.constants, statusEffect, effExprContext);

            // Combat callbacks and other event callbacks each build their own context.
            foreach (var callback in statusEffect.callbacks.events)
            {
                ValidateCombatCallbacks(statusEffect, callback);
            }
            foreach (var callback in statusEffect.callbacks.otherEvents)
            {
                ValidateMapCallbacks(statusEffect, callback);
            }        
        }

        /// <summary>
        /// Builds a fresh context whose "event" variable has the type of the handler's static
        /// EVENT_TYPE field, found on the handler class or inherited from a base. A handler type
        /// without that field throws, ending validation instead of reporting an error.
        /// </summary>
        private void ValidateCombatCallbacks(StatusEffectConfig context, CombatEventCallbacks eventHandler)
        {
            var exprContext = new ExprValidContext();
            System.Type handlerType = eventHandler.GetType();
            FieldInfo eventFieldInfo = handlerType.GetField("EVENT_TYPE", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy | BindingFlags.GetField);
            if (eventFieldInfo == null)
                throw new NotImplementedException($"Incomplete callback type definition for {handlerType.Name}");
            Type eventType = eventFieldInfo.FieldType;

            exprContext.varOverrides["event"] = new ContentValidator.ExprValueState { category = Expression.Value.Type.Object, type = eventType };
            exprContext.varOverrides["c"] = new ExprValueState { category = Expression.Value.Type.Object, type = typeof(ConstantBlock), value=context.constants };
            exprContext.varOverrides["effectTarget"] = new ExprValueState { category = Expression.Value.Type.Object, type = typeof(CombatUnit) };

            ValidateExprBasic(eventHandler.condition, context, exprContext);
            ValidateExprBasic(eventHandler.amount, context, exprContext);
            foreach (AbilityEffect effect in eventHandler.effects)
            {
                ValidateEffect(data, effect, context, exprContext);
            }

            // OnTick's step expression is checked with the same event context.
            if (eventHandler is OnTick onTick)
            {
                ValidateExprBasic(onTick.step, context, exprContext);
            }
        }

        private void ValidateMapCallbacks(StatusEffectConfig context, MapEventCallbacks eventHandler)
        {
            // The effects use a non-combat context, while the condition is checked with the
            // default context.
            var exprContext = new ExprValidContext { combat = false };
            ValidateExprBasic(eventHandler.condition, context);
            foreach (AbilityEffect effect in eventHandler.effects)
            {
                ValidateEffect(data, effect, context, exprContext);
            }
        }

        /// <summary>
        /// At Full, a system id must be non-empty and name a status effect. Encounter systems, data
        /// systems and artifacts all report through this.
        /// </summary>
        private void ValidateSystem(CombatData.CombatSystem system, PluginObject context)
        {
            if (level >= ValidationAmount.Full)
            {
                if (string.IsNullOrEmpty(system.id) || !data.StatusEffectById.ContainsKey(system.id))
                {
                    result.Error($"Unrecognized system '{system.id}'", context);
                }
            }
        }
        private void ValidateSystems()
        {
            foreach (var system in data.systems)
            {
                ValidateSystem(system, system);
            }

            // Artifacts are checked the same way as systems.
            foreach (var artifact in data.artifacts.items)
            {
                ValidateSystem(artifact, artifact);
            }
        }

        /// <summary>
        /// Warns rather than errors. A null asset warns only when required; an asset whose path
        /// resolves to no prefab warns when required or when a path was given. Callers must ensure
        /// resources is not null.
        /// </summary>
        private void ValidatePrefab<T>(AssetReference<T> asset, bool required, string field, PluginObject context) where T : UnityEngine.MonoBehaviour
        {
            if (asset == null)
            {
                if (required)
                    result.Warn($"Missinga asset '{field}'", context);
                return;
            }
            if (resources.GetPrefab(asset?.path) == null)
            {
                if (required || asset.path != null)
                    result.Warn($"Missinga asset '{field}' with path '{asset.path}'", context);
            }
        }

        /// <summary>
        /// Applies the same checks as a unit's initial effects, plus, at Full, the unit type must
        /// exist; errors point at the encounter.
        /// </summary>
        private void CheckCombatUnitSetup(CombatUnitSetup unitSetup, CombatEncounter context)
        {
            if (level >= ValidationAmount.Full && data.units.ItemById(unitSetup.typeID) == null)
            {
                result.Error($"Combat unit '{unitSetup.typeID}' not found", context);
            }

            if (unitSetup.initialEffects != null)
            {
                foreach (StatusEffectApplication app in unitSetup.initialEffects)
                {
                    if (level >= ValidationAmount.Full && !data.StatusEffectById.ContainsKey(app.name))
                    {
                        result.Error($"Unrecognized status effect '{app.name}'", context);
                    }
                    ValidateExprBasic(app.amount, context);
                }
            }
        }

        /// <summary>
        /// Public so that a single encounter can be checked on its own; it does no level check
        /// itself and relies on the checks inside.
        /// </summary>
        public void ValidateEncounter(CombatEncounter encounter)
        {
            foreach (CombatUnitSetup unitSetup in encounter.leftSide)
            {
                CheckCombatUnitSetup(unitSetup, encounter);
            }
            foreach (CombatUnitSetup unitSetup in encounter.rightSide)
            {
                CheckCombatUnitSetup(unitSetup, encounter);
            }

            if (encounter.systems != null)
            {
                foreach (var system in encounter.systems)
                {
                    ValidateSystem(system, encounter);
                }
            }
        }

        private void ValidateEncounters()
        {
            // Encounters are optional, so a null list passes.
            if (data.encounters == null || level <= ValidationAmount.None) 
                return;
            foreach (var encounter in data.encounters.items)
            {
                ValidateEncounter(encounter);
            }
        }
    }
}
