/*
 * Declares the status-effect removal payload and its binder, neither adding anything to its base.
 */
namespace NorviVan
{
    public class StatusEffectRemoveEvent : StatusEffectEvent
    {

    }

    public class OnStatusEffectRemove : OnStatusEffectBase<StatusEffectRemoveEvent>
    {

    }
}
