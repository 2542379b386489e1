/*
 * An EventSystem handler for a pointer entering or leaving a TextMeshPro link.
 */
using UnityEngine.EventSystems;

namespace NorviVan.UI {
    public interface ITMPLinkEventHandler : IEventSystemHandler {
        void OnLinkEnter(TMPLinkEvent ev);
        void OnLinkExit(TMPLinkEvent ev);
    }
}
