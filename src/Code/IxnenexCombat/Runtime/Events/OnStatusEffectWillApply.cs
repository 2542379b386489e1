/*
 * Carries a pending status-effect application whose handlers can cancel it or replace its amount.
 * Its binder matches only events targeting the filtered unit unless anyUnit is set. IsForThis ties
 * the event to a StatusEffect by comparing config IDs.
 */
namespace NorviVan
{
    public class StatusEffectWillApplyEvent
    {
        public StatusEffectConfig effect;
        public long oldAmount;
        public CombatUnit target;
        public long amount;
        public AbilityInvocation call;

        public bool canceled = false;
        public void Cancel()
        {
            canceled = true;
        }


        public void changeAmount(long newAmount)
        {
            amount = newAmount;
        }
        
        public bool IsForThis(StatusEffect effect)
        {
            return this.effect.ID == effect.config.ID;
        }
    }

    public class OnStatusEffectWillApply : CommonEventCallbackBinder<StatusEffectWillApplyEvent>
    {
        public override bool AdditionalCondition(ref StatusEffectWillApplyEvent data, object unitFilter, Expression.EvalContext vars)
        {
            // A null filter fails the type pattern, so, like a non-unit filter, it goes on to the
            // base check.
            if (!anyUnit && unitFilter is CombatUnit unit && unitFilter != (object)data.target)
            {
                return false;
            }
            return base.AdditionalCondition(ref data, unitFilter, vars);
        }
    }
}
