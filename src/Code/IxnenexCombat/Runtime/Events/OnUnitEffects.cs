/*
 * Payload for applying an effect to a unit, whose amount is an expression that handlers may
 * replace, plus its binder.
 */
namespace NorviVan
{
    public class UnitApplyEffectEvent : UnitEvent
    {
        public Expression amount;
        public string effectId;
        public AbilityInvocation call;

        public void SetAmount(Expression expression)
        {
            amount = expression;
        }
    }

    public class OnUnitApplyEffect : UnitEventBinder<UnitApplyEffectEvent>
    {

    }
}
