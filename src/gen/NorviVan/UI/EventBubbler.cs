/*
 * Base for handlers that, after acting on an event, pass it on to the nearest ancestor that
 * handles interface I.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class EventBubbler<I> : MonoBehaviour where I : IEventSystemHandler
    {
        public bool forwardToParent = true;

        protected void Forward(BaseEventData data, ExecuteEvents.EventFunction<I> functor)
        {
            // Clearing forwardToParent stops the event here.
            if (forwardToParent) 
                EventBubbling.ForwardToParent(gameObject, data, functor);
        }
    }
}
