/*
 * Shows or hides an outline object to match ControllerEngine's outline style: set from the current
 * setting on enable and updated through scene events while enabled.
 */
using UnityEngine;

namespace NorviVan.UI
{
    public class SelectableStyler : MonoBehaviour
    {
        public GameObject outline;

        private void OnEnable() {
            Show(ControllerEngine.instance.UseGamepadKeyboardOutlineStyle);
            ObserverEngineScene.Events.AddListener<ControllerEngine.ButtonStyleChanagedEvent>(OnOutlineStyleChanged);
        }

        /// <summary>
        /// Removing here pairs with the subscription made on each enable; the null check skips
        /// removal when no engine exists.
        /// </summary>
        private void OnDisable() {
            ObserverEngineScene.EventsDontCreate?.RemoveListener<ControllerEngine.ButtonStyleChanagedEvent>(OnOutlineStyleChanged);
        }

        private void Show(bool show) {
            if (outline != null) {
                outline.SetActive(show);
            }
        }

        private void OnOutlineStyleChanged(object o, ControllerEngine.ButtonStyleChanagedEvent ev) {
            Show(ev.showOutline);
        }
    }
}
