/*
 * Wraps an axis move event together with a target object so it can travel through Unity's event
 * system to IMoveSelectedObjEvent handlers.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class MoveSelectedObjEvent : BaseEventData
    {
        public GameObject target;
        public AxisEventData originalEvent;
        
        public MoveSelectedObjEvent(GameObject target, AxisEventData ev, EventSystem eventSystem = null) : base(eventSystem)
        {
            this.target = target;
            originalEvent = ev;
        }
    }

    public interface IMoveSelectedObjEvent : IEventSystemHandler
    {
        void OnMoveSelected(MoveSelectedObjEvent ev); 
        
        /// <summary>
        /// Casts the generic event data back to MoveSelectedObjEvent, so any other event type
        /// passed here throws InvalidCastException.
        /// </summary>
        public static void SendOnMoveSelected(IMoveSelectedObjEvent handler, BaseEventData eventData)
        {
            handler.OnMoveSelected((MoveSelectedObjEvent)eventData);
        }
    }
}
