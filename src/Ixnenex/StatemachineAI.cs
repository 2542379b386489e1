/*
 * Drives a unit's choices from a configured state machine whose states list conditional, weighted
 * choices naming an action, a next state, or both. ChooseMove and ChooseBuff share one loop. It
 * filters the current state's choices by usability and condition, and picks one by strategy. If
 * the pick has no action but does have a next state, it moves there and repeats, for up to five
 * passes. stateId carries over between turns. Expressions see the runner, the unit, this AI and
 * the runner's random.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    class StatemachineAI : UnitAI
    {
        /// <summary>
        /// MakeAi passes its own config object, so every AI built from one config reads the same
        /// states.
        /// </summary>
        private StatemachineAiConfig config;

        private int stateId = 0;

        public int StateID => stateId;

        /// <summary>
        /// Unknown keys are ignored here; the transitions in ChooseMove and ChooseBuff assign
        /// nextState without this check.
        /// </summary>
        public void SetState(int value)
        {
            if(config.states.ContainsKey(value))  
                stateId = value;
        }

        public StatemachineAI(StatemachineAiConfig config)
        {
            this.config = config;
        }


        /// <summary>
        /// In expressions, TARGET names the unit the AI is choosing for, not an opponent.
        /// </summary>
        Expression.EvalContext MakeContext(CombatRunner runner, CombatUnit unit)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("combat", runner);
            dict.Add("TARGET", unit);
            dict.Add("ai", this);
            dict.Add("random", runner.random);

            // Make context
            return new Expression.EvalContext(dict, ExpressionRootVars.COMBAT_BUILTINS);
        }

        /// <summary>
        /// Returns null for an empty list. FirstValid takes the first passing choice in config
        /// order. RandomValid and Default pick uniformly when no choice has a weight. Otherwise
        /// each weight expression is evaluated and unweighted choices count as 1: a weight giving 3
        /// beside an unweighted choice passes [3, 1] to WeightedRandom. An index outside the list
        /// yields null.
        /// </summary>
        private static StatemachineAiConfig.Choice PickChoice(CombatRunner runner, StatemachineAiConfig.ActionStrategy strategy, List<StatemachineAiConfig.Choice> choices, Expression.EvalContext context)
        {
            if (choices.Count == 0)
            {
                return null;
            }
            switch (strategy)
            {
                case StatemachineAiConfig.ActionStrategy.FirstValid:
                    return choices[0];

                case StatemachineAiConfig.ActionStrategy.RandomValid:
                case StatemachineAiConfig.ActionStrategy.Default:
                    bool anyWeight = false;
                    foreach (var c in choices)
                    {
                        if (c.weight != null)
                        {
                            anyWeight = true;
                        }
                    }
                    if (!anyWeight)
                    {
                        return runner.random.RandomElement(choices);
                    }
                    else
                    {
                        List<int> weights = new List<int>(choices.Count);
                        foreach (var c in choices)
                        {
                            if (c.weight != null)
                            {
                                weights.Add((int)c.weight.Int(context));
                            }
                            else
                            {
                                weights.Add(1);
                            }
                        }
                        int id = runner.random.WeightedRandom(weights);
                        if (id >= 0 && id < choices.Count)
                        {
                            return choices[id];
                        }
                        return null;
                    }
            }

            return null;
        }


        /// <summary>
        /// Works like ChooseMove but over focus buffs. It uses the state's focusBuffs, or
        /// defaultFocusBuffStrategy when the state is missing or has none. Listed choices are
        /// dropped when their status effect can't be used by the unit or their condition is 0. With
        /// includeUnlisted, each usable focus buff of the unit that no listed choice names is also
        /// offered, unconditional and unweighted. Returns null when nothing passes.
        /// </summary>
        public StatusEffectConfig ChooseBuff(CombatRunner runner, CombatUnit unit)
        {
            // Caps state hops at five so a cycle of action-less transitions ends.
            int steps = 5;

            List<StatemachineAiConfig.Choice> highlighted = new List<StatemachineAiConfig.Choice>();
            StatemachineAiConfig.Choice choice = null;

            // Filled before the usability check, so a buff that is listed but unusable is not
            // re-added by the includeUnlisted pass.
            List<string> usedActions = new List<string>();

            Expression.EvalContext ctx = MakeContext(runner, unit);

            while(steps > 0)
            {
                highlighted.Clear();

                if(!config.states.TryGetValue(stateId, out StatemachineAiConfig.State state))
                {
                    state = null;
                }

                StatemachineAiConfig.FocusBuffConfig strat = config.defaultFocusBuffStrategy;

                usedActions.Clear();

                if(state?.focusBuffs != null)
                    strat = state.focusBuffs;

                foreach (var c in strat.choices)
                {
                    StatusEffectConfig eff = null;
                    if (c.action != null)
                    {
                        usedActions.Add(c.action);

                        eff = runner.data.StatusEffectById.GetValueOrDefault(c.action);
                        if (!runner.CouldUseEffect(unit, eff))
                        {
                            continue;
                        }
                    }

                    if (c.condition != null)
                    {
                        if (c.condition.Int(ctx) == 0)
                        {
                            continue;
                        }
                    }
                    highlighted.Add(c);
                }

                if (strat.includeUnlisted)
                {
                    foreach(var buffname in unit.config.focusBuffs)
                    {
                        if (usedActions.Contains(buffname))
                            continue;

                        var eff = runner.data.StatusEffectById.GetValueOrDefault(buffname);
                        if(runner.CouldUseEffect(unit, eff))
                            highlighted.Add(new StatemachineAiConfig.Choice() { action = buffname });
                    }
                }
                
                if (highlighted.Count == 0)
                {
                    return null;
                }

                // A focus-buff config whose strategy is Default defers to
                // defaultFocusBuffStrategy's strategy.
                var strategy = config.defaultFocusBuffStrategy.strategy;
                if (strat.strategy != StatemachineAiConfig.ActionStrategy.Default)
                    strategy = strat.strategy;

                choice = PickChoice(runner, strategy, highlighted, ctx);

                // A pick that names an action or has no transition is final. A pure transition
                // switches state and selects again there.
                if (choice == null || choice.action != null ||  choice.nextState < 0)
                {
                    break;
                }
                else
                {
                    stateId = choice.nextState;
                }

                --steps;
            }

            if (choice == null)
            {
                return null;
            }
            // A chosen action can also carry a transition, which takes effect from the next call.
            if (choice.nextState >= 0)
            {
                stateId = choice.nextState;
            }
            return runner.data.StatusEffectById.GetValueOrDefault(choice.action);

        }

        /// <summary>
        /// Logs the current state's choices for debugging without changing stateId. Unusable
        /// abilities are skipped, and choices that fail their condition are listed as false.
        /// Passing actions show the targets ChooseTargets picks now.
        /// </summary>
        public void DumpThoughts(CombatRunner runner, CombatUnit unit)
        {
            Debug.Log($"AI state: {stateId}");

            List<(StatemachineAiConfig.Choice, bool)> choices = new List<(StatemachineAiConfig.Choice, bool)>();

            Expression.EvalContext ctx = MakeContext(runner, unit);
            choices.Clear();

            if (!config.states.TryGetValue(stateId, out StatemachineAiConfig.State st))
            {
                Debug.Log("bad state");
                return;
            }

            foreach (var c in st.choices)
            {
                CombatAbility ab = null;
                if (c.action != null)
                {
                    ab = runner.data.AbilityById.GetValueOrDefault(c.action);
                }
                if (ab != null && !runner.CouldUseAbility(unit, ab))
                {
                    continue;
                }

                bool pass = true;

                if (c.condition != null)
                {
                    if (c.condition.Int(ctx) == 0)
                    {
                        pass = false;
                    }
                }
                choices.Add((c, pass));
            }


            if (choices.Count == 0)
            {
                Debug.Log("no valid choice");
                return;
            }
                
            var strategy = config.strategy;
            if (st.strategyOverride != StatemachineAiConfig.ActionStrategy.Default)
                strategy = st.strategyOverride;

            Debug.Log($"strategy: ${strategy}");


            int i = 0;
            foreach(var (c, pass) in choices)
            {
                string targetStr = "";
                if (pass && c.action != null)
                {
                    UnitAI.Move move;
                    move = default;
                    move.ability = runner.data.AbilityById.GetValueOrDefault(c.action);

                    TargetPreference pref = TargetPreference.Random;
                    if (c.preferredTarget != TargetPreference.Default)
                    {
                        pref = c.preferredTarget;
                    }

                    move.targets = UnitAI.ChooseTargets(runner, unit, move.ability, pref, null);
                    if (move.targets != null)
                    {
                        foreach (var target in move.targets)
                        {
                            targetStr += " " + target.ToString();
                        }
                    }
                }

                if (pass && c.weight != null)
                {
                    Debug.Log($"{i} {pass} ({c.action}|{c.nextState}): {c.weight.Int(ctx, -123)} | targets:{targetStr}");
                }
                else
                {
                    // Unweighted or failing choices print weight 1, the value PickChoice uses for
                    // unweighted ones.
                    Debug.Log($"{i} {pass} ({c.action}|{c.nextState}): _{1} | targets:{targetStr}");
                }
                i++;

            }
        }

        /// <summary>
        /// Returns a move with null ability when no choice results. A missing state, or one with no
        /// passing choices, falls back to fallbackChoice, which may itself be null. A choice passes
        /// if its condition is nonzero and, when its action is a known ability, the unit could use
        /// that ability.
        /// </summary>
        public UnitAI.Move ChooseMove(CombatRunner runner, CombatUnit unit)
        {
            UnitAI.Move loopFailResult = default(UnitAI.Move);
            // Same five-pass cap as in ChooseBuff.
            int steps = 5;

            List<StatemachineAiConfig.Choice> aiChoices = new List<StatemachineAiConfig.Choice>();
            StatemachineAiConfig.Choice choiceByAi = null;

            Expression.EvalContext ctx = MakeContext(runner, unit);

            while (steps > 0 && loopFailResult.ability == null)
            {
                aiChoices.Clear();
                
                if (!config.states.TryGetValue(stateId, out StatemachineAiConfig.State state))
                {
                    choiceByAi = config.fallbackChoice;
                    break;
                }

                foreach(var c in state.choices)
                {
                    CombatAbility ab = null;
                    if(c.action!=null)
                    {
                        ab = runner.data.AbilityById.GetValueOrDefault(c.action);

                    }
                    if (ab != null && !runner.CouldUseAbility(unit, ab))
                    {
                        continue;
                    }
                    if(c.condition != null)
                    {
                        if (c.condition.Int(ctx) == 0)
                        {
                            continue;
                        }
                    }
                    aiChoices.Add(c);
                }

                if(aiChoices.Count == 0 )
                {
                    choiceByAi = config.fallbackChoice;
                    break;
                }
                else
                {
                    var strategy = config.strategy;
                    if (state.strategyOverride != StatemachineAiConfig.ActionStrategy.Default)
                        strategy = state.strategyOverride;
                    choiceByAi = PickChoice(runner, strategy, aiChoices, ctx);

                    // For example, a choice with nextState 2 and no action moves to state 2 and
                    // filters that state's list next.
                    if(choiceByAi.action != null || choiceByAi.nextState < 0)
                    {
                        break;
                    }
                    else
                    {
                        stateId = choiceByAi.nextState;
                    }
                }

                --steps;
            }
                

            if (choiceByAi == null)
            {
                return loopFailResult;
            }
            else
            {
                if (choiceByAi.nextState >= 0)
                {
                    stateId = choiceByAi.nextState;
                }

                loopFailResult.ability = runner.data.AbilityById.GetValueOrDefault(choiceByAi.action);

                // A choice that leaves preferredTarget at Default targets randomly; its score
                // expression goes to ChooseTargets as given.
                TargetPreference pref = TargetPreference.Random;
                if(choiceByAi.preferredTarget != TargetPreference.Default)
                {
                    pref = choiceByAi.preferredTarget;
                }

                loopFailResult.targets = UnitAI.ChooseTargets(runner, unit, loopFailResult.ability, pref, choiceByAi.preferredTargetScore);
                return loopFailResult;
            }
            
        }
    }

    /// <summary>
    /// XML description of the state machine. Deserialised states are keyed by index, and Clone
    /// deep-copies them along with fallbackChoice and the default focus-buff config.
    /// </summary>
    [XmlType("StatemachineAI")]
    public class StatemachineAiConfig : UnitAiConfig
    {
        /// <summary>
        /// On a state or a focus-buff config, Default defers to the enclosing setting; PickChoice
        /// itself treats Default like RandomValid.
        /// </summary>
        public enum ActionStrategy
        {
            FirstValid,
            RandomValid,
            Default
        }

        /// <summary>
        /// One option in a state: a condition that must evaluate nonzero, an action name, a
        /// transition, a target preference with a score, and a weight. Expressions are held parsed
        /// and pass to and from XML through their string properties.
        /// </summary>
        public class Choice : ICloneable
        {

            [XmlIgnore]
            public Expression condition;

            [XmlAttribute("condition")]
            public string conditionString
            {
                get { return condition?.ExpressionText; }
                set { condition = new Expression(value); }
            }

            [XmlAttribute]
            public string action;

            /// <summary>
            /// Which state to transition to after choosing this option. -1 default no transition
            /// </summary>
            [XmlAttribute]
            public int nextState = -1;

            [XmlAttribute]
            public TargetPreference preferredTarget = TargetPreference.Default;

            [XmlIgnore]
            public Expression preferredTargetScore;

            [XmlAttribute("preferredTargetScore")]
            public string prefferedTargetScoreString {
                get { return preferredTargetScore?.ExpressionText; }
                set { preferredTargetScore = new Expression(value); }
            }

            /// <summary>
            /// Weight when the AI is picking from multiple choices.
            /// </summary>
            [XmlIgnore]
            public Expression weight;

            [XmlAttribute("weight")]
            public string weightString
            {
                get { return weight?.ToString(); }
                set { weight = new Expression(value); }
            }

            /// <summary>
            /// MemberwiseClone copies the plain fields; the three expressions are copied separately
            /// so the clone doesn't share them.
            /// </summary>
            public Choice DeepCopy()
            {
                Choice clone = (Choice)this.MemberwiseClone();
                clone.condition = condition?.Copy();
                clone.weight = weight?.Copy();
                clone.preferredTargetScore = preferredTargetScore?.Copy();
                return clone;
            }

            public object Clone()
            {
                return DeepCopy();
            }
        }


        /// <summary>
        /// A state's index is its key in states. A strategyOverride other than Default replaces the
        /// config strategy in ChooseMove, and focusBuffs, when set, replaces
        /// defaultFocusBuffStrategy in ChooseBuff.
        /// </summary>
        public class State : IDeepCopyable<State>, ICloneable
        {
            [XmlAttribute]
            public int index;

            [XmlAttribute]
            public ActionStrategy strategyOverride = ActionStrategy.Default;

            /// <summary>
            /// Each one is visitted in order, ones that pass conditions and actionable made into a weighted random
            /// </summary>
            [XmlElement("choice")]
            public Choice[] choices = new Choice[0];

            public FocusBuffConfig focusBuffs;
            public State DeepCopy()
            {
                // Replaces the choices and focusBuffs references left shared by MemberwiseClone
                // with copies.
                State clone = (State)this.MemberwiseClone();
                clone.choices = Util.CloneArrayConent(this.choices);
                clone.focusBuffs = this.focusBuffs?.DeepCopy();
                return clone;
            }

            public object Clone()
            {
                return this.DeepCopy();
            }
        }


        /// <summary>
        /// Settings for choosing focus buffs, whose choices name status effects rather than
        /// abilities. includeUnlisted defaults to on.
        /// </summary>
        public class FocusBuffConfig : IDeepCopyable<FocusBuffConfig>, ICloneable
        {
            public object Clone()
            {
                return this.DeepCopy();
            }

            [XmlAttribute]
            public ActionStrategy strategy = ActionStrategy.Default;

            [XmlAttribute]
            public bool includeUnlisted = true;

            /// <summary>
            /// Each one is visitted in order, ones that pass conditions and actionable made into a weighted random
            /// </summary>
            [XmlElement("choice")]
            public Choice[] choices = new Choice[0];
            public FocusBuffConfig DeepCopy()
            {
                FocusBuffConfig clone = (FocusBuffConfig)this.MemberwiseClone();
                clone.choices = Util.CloneArrayConent(this.choices);
                return clone;
            }
        }


        public Choice fallbackChoice;

        [XmlIgnore]
        public Dictionary<int, State> states = new Dictionary<int, State>();

        /// <summary>
        /// Write-only XML bridge: the getter returns null and the setter adds each state to states
        /// by index. A duplicate index makes Dictionary.Add throw, and repeated sets add to the
        /// existing entries.
        /// </summary>
        [XmlElement("state")]
        public State[] state
        {
            get { return null; }
            set
            {
                if (value == null)
                    return;


                foreach(State s in value)
                {
                    states.Add(s.index, s);
                }
            }
        }

        [XmlAttribute]
        public ActionStrategy strategy = ActionStrategy.RandomValid;

        /// <summary>
        /// Used in ChooseBuff when the current state has no focusBuffs, and its strategy is the
        /// fallback for focus-buff configs set to Default.
        /// </summary>
        public FocusBuffConfig defaultFocusBuffStrategy = new FocusBuffConfig() { strategy = ActionStrategy.RandomValid };

        /// <summary>
        /// Builds a new dictionary of deep-copied states, so AIs made from the clone don't share
        /// states with the original.
        /// </summary>
        public override object Clone()
        {
            StatemachineAiConfig clone = new StatemachineAiConfig();

            clone.fallbackChoice = fallbackChoice?.DeepCopy();

            clone.states = new Dictionary<int, State>();
            foreach (var (index, state) in states)
            {
                clone.states.Add(index, state.DeepCopy());
            }

            clone.strategy = strategy;

            clone.defaultFocusBuffStrategy = defaultFocusBuffStrategy?.DeepCopy();

            return clone;
        }

        public override UnitAI MakeAi(CombatRunner runner, CombatUnit unit)
        {
            return new StatemachineAI(this);
        }
    }
}
