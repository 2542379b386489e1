/*
 * Binds listeners to StatusEffectEndEvent through the shared status-effect binder base.
 */
namespace NorviVan
{
    public class OnStatusEffectEnd : OnStatusEffectBase<StatusEffectEndEvent>
    {

    }
}
