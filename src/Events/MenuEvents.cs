/*
 * A Unity EventSystem handler interface, so menu events can be sent to any component that
 * implements it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI {
    public interface IMenuEventHandler : IEventSystemHandler {
        void OnMenuEvent(MenuEvent ev);
    }
}
