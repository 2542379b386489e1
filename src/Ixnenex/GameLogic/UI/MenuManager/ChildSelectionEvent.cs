/*
 * Event data naming a target object and whether it was selected; the event system is optional and
 * defaults to null.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class ChildSelectionEvent : BaseEventData
    {
        public bool selected;

        public GameObject target;

        public ChildSelectionEvent(GameObject target, bool selected, EventSystem eventSystem = null) : base(eventSystem)
        {
            this.target = target;
            this.selected = selected;
        }
    }
}
