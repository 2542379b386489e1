/*
 * Carries status effect changes to callbacks: the effect, its amount before the change, the target
 * and the invocation. Helpers let expressions test threshold crossings, and binders filter events
 * to the watched unit.
 */
namespace NorviVan
{
    public class StatusEffectEvent
    {
        public StatusEffect effect;
        public long oldAmount;
        public CombatUnit target;
        public AbilityInvocation call;
        public bool removeEarly;

        /// <summary>
        /// Positive when the amount grew; for example, old 2 and new 5 give 3.
        /// </summary>
        public long change => effect.Amount - oldAmount;

        /// <summary>
        /// True only on the change that crosses the threshold upward: old 2 and new 5 give true for
        /// 3 and 5, but false for 2, which was already reached.
        /// </summary>
        public bool Reached(long amount)
        {
            return effect.Amount >= amount && oldAmount < amount;
        }

        /// <summary>
        /// Mirror of Reached for downward crossings: old 5 and new 2 give true for 3, but false for
        /// 2.
        /// </summary>
        public bool FalledBellow(long amount)
        {
            return effect.Amount < amount && oldAmount >= amount;
        }

        public bool OnUse(StatusEffect effect)
        {
            return this.effect == effect;
        }
    }

    [AbstractEventCallbacks]
    public class OnStatusEffectBase<T> : CommonEventCallbackBinder<T> where T : StatusEffectEvent
    {
        public override bool AdditionalCondition(ref T data, object unitFilter, Expression.EvalContext vars)
        {
            // With a CombatUnit filter and anyUnit unset, only events whose target is that unit
            // pass.
            if (!anyUnit && unitFilter != null && unitFilter is CombatUnit && unitFilter != data.target)
            {
                return false;
            }
            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }

    public class StatusEffectApplyEvent : StatusEffectEvent
    {
        public bool IsFocusFilledEvent()
        {
            // Compares the applied effect's config id to one fixed id.
            return effect.config.id == "cw.focus_activated";
        }
    }
    public class OnStatusEffectApply : OnStatusEffectBase<StatusEffectApplyEvent> { }

    public class StatusEffectChangeEvent : StatusEffectEvent { }
    public class OnStatusEffectChange : OnStatusEffectBase<StatusEffectChangeEvent> { }

    public class StatusEffectStartEvent : StatusEffectEvent { }
    public class OnStatusEffectStart : OnStatusEffectBase<StatusEffectStartEvent> { }

    public class StatusEffectEndEvent : StatusEffectEvent { }
}
