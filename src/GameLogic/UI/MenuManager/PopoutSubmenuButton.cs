/*
 * Connects a Button to its PopoutMenu: selecting the button previews the menu without moving
 * selection, while clicking it or pressing left or right opens it with selection; other directions
 * use the button's own navigation. Awake registers the button as the menu's openSelectable, so the
 * menu stays open while the button is selected and Cancel returns to it.
 */
using MyBox;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class PopoutSubmenuButton : MonoBehaviour, IMoveHandler, ISelectHandler
    {
        public PopoutMenu childMenu;

        private Button button;

        public void Awake() {
            button = GetComponent<Button>();
            if (childMenu == null) {
                childMenu = GetComponentInChildren<PopoutMenu>();
            }
            childMenu.openSelectable = button;

            button.onClick.AddListener(OpenSubmenu);
        }

        public void OpenSubmenu() {
            childMenu.Open();
        }

        public void OnMove(AxisEventData eventData) {
            if (eventData.moveDir == MoveDirection.Right
                || eventData.moveDir == MoveDirection.Left) {
                OpenSubmenu();
                eventData.Use();
            } else {
                button.OnMove(eventData);
            }
        }

        public void OnSelect(BaseEventData eventData) {
            childMenu.Open(true);
        }

    }
}
