/*
 * A popout submenu shown by activating its GameObject, which closes itself whenever selection
 * leaves it. Opening can move selection to a chosen child; closing can hand selection back to
 * openSelectable, the control that opened it. Each frame Update checks that the selection is
 * openSelectable or lies inside this menu and deactivates the menu otherwise, so a preview-opened
 * menu stays up only while its opener stays selected.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class PopoutMenu : MonoBehaviour, ICancelHandler
    {
        public enum FirstSelectionMode
        {
            First, Last, Specified
        }
        public FirstSelectionMode firstSelection;

        public GameObject firstSelectionObject;

        public Selectable openSelectable;

        private void SelectFirstSelection() {
            // Specified selects firstSelectionObject as it is; First and Last scan only direct
            // children of firstSelectionObject, which is set to this object for good when unset.
            if (firstSelection == FirstSelectionMode.Specified) {
                EventSystem.current.SetSelectedGameObject(firstSelectionObject);
                return;
            }

            if (firstSelectionObject == null) {
                firstSelectionObject = gameObject;
            }

            Selectable foundItem = null;

            foreach (Transform child in firstSelectionObject.transform) {
                Selectable selectable = child.GetComponent<Selectable>();
                // Candidates must be interactable, active themselves and have navigation other
                // than None; Last keeps overwriting so the final match wins, First stops at the
                // first, and with no match the selection is left unchanged.
                if (selectable == null || !selectable.interactable || !selectable.gameObject.activeSelf) {
                    continue;
                }
                if (selectable.navigation.mode != Navigation.Mode.None) {
                    foundItem = selectable;
                    if (foundItem != null && firstSelection == FirstSelectionMode.First) {
                        break;
                    }
                }
            }

            if (foundItem != null) {
                EventSystem.current.SetSelectedGameObject(foundItem.gameObject);
            }
        }

        public void Open(bool preview=false) {
            gameObject.SetActive(true);
            // A preview open shows the menu but leaves selection where it is.
            if (!preview) {
                SelectFirstSelection();
            }
        }

        public void Toggle(bool preview=false) {
            if (gameObject.activeSelf) {
                Close(true);
            } else {
                Open(preview);
            }
        }

        public void Close(bool goToParent=false) {
            if (goToParent && openSelectable != null) {
                EventSystem.current.SetSelectedGameObject(openSelectable.gameObject);
            }
            gameObject.SetActive(false);
        }

        public void Update() {
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            bool close=true;
            if (selected != null) {
                if (openSelectable != null && selected == openSelectable.gameObject) {
                    close = false;
                } else {
                    Transform tr = selected.transform;
                    while (tr != null) {
                        if (tr == transform) {
                            close = false;
                            break;
                        }
                        tr = tr.transform.parent;
                    }
                }
            }

            if (close) {
                Close(false);
            }
        }

        public void OnCancel(BaseEventData eventData) {
            Close(true);
        }

    }

}
