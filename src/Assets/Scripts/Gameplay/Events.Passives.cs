/*
 * Defines the artifact add, change and remove event payloads, each deriving from
 * StatusEffectEvent, and one map callback type for each. The shared handler base adds one filter
 * to the base callback condition: unless anyUnit is set, a callback fires only when the context's
 * statusEffect variable is the same object as the event's effect.
 */
using static NorviVan.Expression;
using UnityEngine;

namespace NorviVan
{
    public class ArtifactEvent : StatusEffectEvent
    {
    }

    public class ArtifactAddEvent : ArtifactEvent
    { }

    public abstract class ArtifactEventHandlingBase<T> : MapEventCallbacksBase<T> where T : ArtifactEvent
    {
        public override bool AdditionalCondition(ref T data, object filterObject, EvalContext vars)
        {
            if (!base.AdditionalCondition(ref data, filterObject, vars)) return false;

            object statusEffect = vars.VarOrNull("statusEffect");
            // statusEffect is typed object, so this is a reference comparison; a missing variable
            // gives null, which matches only events whose effect is also null.
            if (!anyUnit && statusEffect != data.effect) return false;

            return true;
        }
    }

    public class OnArtifactAdd : ArtifactEventHandlingBase<ArtifactAddEvent>
    { }

    public class ArtifactChangeEvent : ArtifactEvent
    { }

    public class OnArtifactChange : ArtifactEventHandlingBase<ArtifactChangeEvent>
    { }

    public class ArtifactRemoveEvent : ArtifactEvent
    { }

    public class OnArtifactRemove : ArtifactEventHandlingBase<ArtifactRemoveEvent>
    { }
}
