using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    static class EventExtensions
    {
        public static bool IsActivePointerEnter(this PointerEventData eventData)
        {
            // The cursor must be visible so that tooltips and such don't pop-up when the
            // cursor is hidden by some unrelated init sequence.
            return Cursor.visible && eventData.IsPointerMoving();
        }

        /// <summary>
        /// The NaN / +infinity delta tags the event as synthetic. A real pointer delta is finite,
        /// so IsSimulatedPointerEvent can tell the two apart.
        /// </summary>
        public static PointerEventData MakeSimulatedPointerEvent(this EventSystem sys)
        {
            PointerEventData eventData = new PointerEventData(sys);
            eventData.delta = new Vector2(float.NaN, float.PositiveInfinity);
            return eventData;
        }

        public static bool IsSimulatedPointerEvent(this PointerEventData eventData)
        {
            // Must match the marker written by MakeSimulatedPointerEvent. IsInfinity also accepts
            // -infinity.
            return float.IsNaN(eventData.delta.x) && float.IsInfinity(eventData.delta.y);
        }
    }
}
