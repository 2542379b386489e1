/*
 * Defines the event payloads raised during combat and the callback binder types that status
 * effects use to react to them. Unit-scoped binders drop events about units other than the filter
 * unit unless anyUnit is set. OnTick adds a step so a callback runs only every N ticks, counted
 * either on absolute tick numbers or from when the status effect was first applied.
 */
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    public struct CombatStartEvent { }

    public struct CombatSystemChanged { }

    public class OnCombatStart : CommonEventCallbackBinder<CombatStartEvent> { }

    public class UnitEvent
    {
        public CombatUnit unit;

        public UnitEvent(CombatUnit unit)
        {
            this.unit = unit;
        }

        public UnitEvent()
        {
        }
    }

    public class TurnStartEvent : UnitEvent
    {
    }

    [AbstractEventCallbacks]
    public class UnitEventBinder<T> : CommonEventCallbackBinder<T> where T : UnitEvent
    {
        public override bool AdditionalCondition(ref T data, object unitFilter, Expression.EvalContext vars)
        {
            // No filter, or a filter that is not a CombatUnit, lets every event through to the
            // base condition.
            if (!anyUnit && unitFilter != null && unitFilter is CombatUnit && data.unit != unitFilter)
            {
                return false;
            }
            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }
    public class OnTurnStart : UnitEventBinder<TurnStartEvent> { }
    public class TurnEndEvent : UnitEvent { }
    public class OnTurnEnd : UnitEventBinder<TurnEndEvent> { }

    public class FieldChangeEvent { }
    public class OnFieldChange : CommonEventCallbackBinder<FieldChangeEvent> { }

    public class OnTick : CommonEventCallbackBinder<TickEvent>
    {
        [XmlIgnore]
        public Expression step;
        [XmlAttribute("step")]
        public string stepString { 
            get => step != null ? step.ToString() : null; 
            set => step = new Expression(value); 
        }

        [XmlAttribute]
        public bool absolute;

        public override bool CheckCondition(Expression.EvalContext vars)
        {
            if (!base.CheckCondition(vars))
                return false;
            return true;
        }


        public override bool AdditionalCondition(ref TickEvent data, object filterObject, Expression.EvalContext vars)
        {
            if (step == null)
                return true;
            // A step of 1 or less fires every tick.
            long tickInterval = step.Int(vars, 0, true);

            if (tickInterval <= 1)
                return true;

            // Absolute mode fires on positive multiples of the step: step 3 fires at ticks 3, 6, 9
            // and never at 0.
            if (absolute)
            {
                return data.tick % tickInterval == 0 && data.tick > 0;
            }
            else
            {
                // Relative mode counts from the status effect's first application: applied at tick
                // 5 with step 3, it fires at 5, 8, 11. Without the combat and statusEffect
                // variables of the right types, it fires every tick.
                object combatVal, statusEffectVal;
                if (vars.variables != null && vars.variables.TryGetValue("combat", out combatVal) && vars.variables.TryGetValue("statusEffect", out statusEffectVal))
                {
                    CombatRunner combat = combatVal as CombatRunner;
                    if (combat != null)
                    {
                        CommonStatusEffect statusInstance = statusEffectVal as CommonStatusEffect;
                        if (statusInstance != null)
                        {
                            long relativeTick = combat.CurrentTick - statusInstance.FirstApplyTick;
                            if (relativeTick % tickInterval != 0)
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }
    }
}
