/*
 * Passes an event to the nearest ancestor that handles T and skips obj itself.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    /// <summary>
    /// Similar to the Unity 1.0 UI behavior of events bubbling to the parent
    /// </summary>
    public static class EventBubbling
    {
        public static void ForwardToParent<T>(GameObject obj, BaseEventData data, ExecuteEvents.EventFunction<T> functor) where T : IEventSystemHandler
        {
            var curTransform = obj?.transform;

            // Starting from the parent avoids calling obj's own handler again; a null obj or a
            // root object stops here.
            curTransform = curTransform?.parent;

            if (curTransform == null)
                return;

            var go = curTransform.gameObject;

            // GetEventHandler walks up from the parent to the first object with a T handler.
            var handler = ExecuteEvents.GetEventHandler<T>(go);
            if (handler == null)
                return;

            ExecuteEvents.Execute(handler, data, functor);
        }
    }
}
