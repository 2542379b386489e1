/*
 * Lets a child announce its own select and deselect to its ancestors. Each callback becomes a
 * ChildSelectionEvent sent up the hierarchy, starting at this object, to the first object with an
 * IChildSelectionHandler.
 */
using UnityEngine.EventSystems;
using UnityEngine;

namespace NorviVan.UI {
    /// Interface for forwarding onSelect/onDeselect events to a target.
    public interface IChildSelectionHandler: IEventSystemHandler
    {
        void OnSelectedChildChanged(ChildSelectionEvent ev);
    }

    [Blackjack.Documentable("UI")] public class SelectionReporter:
        MonoBehaviour,
            ISelectHandler,
            IDeselectHandler
    {
        void EmitEvent(bool select) {
            var evt = new ChildSelectionEvent(gameObject, select);
            ExecuteEvents.ExecuteHierarchy<IChildSelectionHandler>(gameObject, evt, OnSelectedChildHandler);
        }

        public static void OnSelectedChildHandler(IChildSelectionHandler o, BaseEventData ev) {
            // The cast expects the event built in EmitEvent; any other BaseEventData passed here
            // would throw.
            o.OnSelectedChildChanged((ChildSelectionEvent) ev);
        }

        public void OnDeselect(BaseEventData eventData) {
            EmitEvent(false);
        }

        public void OnSelect(BaseEventData eventData) {
            EmitEvent(true);
        }
    }
}
