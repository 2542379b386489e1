/*
 * Event data that MenuManager.SendMenuEvent hands to IMenuEventHandler components, naming the menu
 * and which lifecycle step happened; it is built with no event system.
 */
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class MenuEvent : BaseEventData
    {
        public IMenu menu;

        public Type type;

        public MenuEvent(IMenu menu, Type type) : base(null)
        {
            this.menu = menu;
            this.type = type;
        }

        public enum Type
        {
            Opened,
            Closed,
            InputEnabled,
            InputDisabled,
            Launch,
            OpenFinished,
            Select
        }
    }
}
