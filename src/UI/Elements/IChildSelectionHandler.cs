/*
 * An EventSystem handler that is notified when the selected child changes.
 */
using UnityEngine.EventSystems;

namespace NorviVan.UI {
    public interface IChildSelectionHandler : IEventSystemHandler {
        void OnSelectedChildChanged(ChildSelectionEvent ev);
    }
}
