/*
 * Keeps a target object visible only while this object holds the event system's selection. It
 * syncs once on enable, then follows the select and deselect callbacks.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI {
    /// Shows the target while this object is selected and hides it otherwise.
    [Blackjack.Documentable("UI")] public class SelectedIndicator: 
        MonoBehaviour,
            UnityEngine.EventSystems.ISelectHandler,
            UnityEngine.EventSystems.IDeselectHandler
    {
        public GameObject target;

        private void OnEnable() {
            // The current selection is read directly because selection may have changed while this
            // component was disabled and not receiving events.
            target?.SetActive(gameObject == UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
        }

        public void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData) {
            target?.SetActive(false);
        }

        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData) {
            target?.SetActive(true);
        }
    }
}
