/*
 * Forwards scroll events it receives through its EventBubbler base, using the standard scroll
 * handler function.
 */
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class ScrollForwarder : EventBubbler<IScrollHandler>, IScrollHandler, IEventSystemHandler
    {
        public void OnScroll(PointerEventData eventData)
        {
            Forward(eventData, ExecuteEvents.scrollHandler);
        }
    }
}
