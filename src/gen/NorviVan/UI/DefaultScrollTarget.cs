using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    /// <summary>
    /// Give this component a link to a game object that implements IScrollHandler,
    /// and you can use the default behavior of a ScrollRect with child scroll handlers to handle scroll input.
    /// Normally, be providing IScrollHandler callbacks, the mouse scroll wheel is handled by UGUI.
    /// If the ScrollRect doesn't have a candidate but has both IScrollHandler and a ScrollRect, it will use
    /// the default UGUI implementation.
    /// So I prefer this component over simply implementing IDefaultScrollHandler since the purpose is more explicit.
    ///
    /// Also, it doesn't matter where you put it in the hierarchy.
    /// I almost exclusively use this in cases where the target scroll handler is not in the heirarchy between
    /// the mouse and the scroll rect.
    /// </summary>
    public class DefaultScrollTarget : MonoBehaviour, IScrollHandler
    {
        public GameObject targetScrollHandler;

        /// <summary>
        /// Its presence makes the inspector show the enabled checkbox that OnScroll checks.
        /// </summary>
        void OnEnable()
        {
            
        }
        
        // NOTE: changed for gamepad/keyboard input to work on scrolling stuff
        // it appears the event system disables gamepad/kb scroll input if it reaches this point...
        // so i changed the original EventSystem impl to do so only if pointer type, and manually trigger the event callback here
        public void OnScroll(PointerEventData eventData)
        {
            // Direct calls, like the manual trigger above, skip the enabled filter that event
            // dispatch applies.
            if (!enabled)
                return;
            
            // Requires targetScrollHandler to be assigned; only its first IScrollHandler receives
            // the event.
            var handler = targetScrollHandler.GetComponent<IScrollHandler>();

            if (handler != null)
            {
                handler.OnScroll(eventData);
            }
        }

        void OnValidate()
        {
            // Editor-time check: a target without IScrollHandler is dropped with a warning.
            if (targetScrollHandler != null)
            {
                if (targetScrollHandler.GetComponent<IScrollHandler>() == null)
                {
                    Debug.LogWarning("targetScrollHandler must implement IScrollHandler");
                    targetScrollHandler = null;
                }
            }
        }
    }
}
