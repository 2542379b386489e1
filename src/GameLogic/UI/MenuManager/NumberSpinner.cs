/*
 * Integer stepper whose Value setter is the single path for changes: it clamps to
 * minValue..maxValue, writes the number to the text and updates both buttons. Increase and
 * Decrease add or subtract step through that setter.
 */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class NumberSpinner : MonoBehaviour
    {
        private int val;
        public int Value
        {
            get { return val; }
            set {
                // Math.Clamp throws if minValue exceeds maxValue; with min 0, max 10 and step 3,
                // increasing from 9 gives 12, clamped to 10.
                val = System.Math.Clamp(value, minValue, maxValue);

                if (text != null) {
                    text.text = val.ToString();
                }
                UpdateButtons();
            }
        }
        public int minValue=0;
        public int maxValue=10;
        public int step=1;

        public TMP_Text text;
        public Button decreaseButton;
        public Button increaseButton;

        private void UpdateButtons() {
            bool interactableLeft = val > minValue;
            // Selection moves to the other button before a button is disabled, so focus is not
            // left on a control that can no longer be used.
            if (EventSystem.current.currentSelectedGameObject == decreaseButton.gameObject && !interactableLeft) {
                EventSystem.current.SetSelectedGameObject(increaseButton.gameObject);
            }
            decreaseButton.interactable = interactableLeft;

            bool interactableRight = val < maxValue;
            if (EventSystem.current.currentSelectedGameObject == increaseButton.gameObject && !interactableRight) {
                EventSystem.current.SetSelectedGameObject(decreaseButton.gameObject);
            }
            increaseButton.interactable = interactableRight;
        }

        public void Increase() {
            Value = val + step;
        }

        public void Decrease() {
            Value = val - step;
        }

    }
}
