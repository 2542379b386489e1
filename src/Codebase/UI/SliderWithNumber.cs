using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Localization;

namespace NorviVan.UI {
    /// Displays the current value of a slider.
    [Blackjack.Documentable("UI")] public class SliderWithNumber: MonoBehaviour {
        public int Value {
            get {
                // RoundToInt rounds halves to even, e.g. 2.5 gives 2 and 3.5 gives 4.
                return (int) Mathf.RoundToInt(slider.value);
            }
        }

        /// If hasDefault is true, the value (or 'null' if at default) of the
        /// slider (or null if at default).
        public int? OptionalValue {
            get {
                var value = Value;
                // The default is compared after rounding: with defaultKey 0, a slider at 0.4 also
                // reads as null.
                if (hasDefault && defaultKey == value) return null;
                return value;
            }
        }

        /// Set the value of the slider, optionally setting it to default if
        /// hasDefault is true and 'value' was null.
        public void SetValueWithoutNotify(int? value) {
            if (hasDefault && value == null) {
                // No change event fires on either path, so callers must call Refresh to update the
                // label.
                slider.SetValueWithoutNotify((float) defaultKey);
            }
            else {
                // Without hasDefault, a null value sets the slider to 0.
                slider.SetValueWithoutNotify((float) value.GetValueOrDefault());
            }
        }

        /// Updates the number associated with the slider.
        public void Refresh() {
            if (hasDefault) {
                if (OptionalValue == null) {
                    // Falls back to blank text when no localized default text is set.
                    if (defaultValue != null && !defaultValue.IsEmpty) {
                        number.text = defaultValue.GetLocalizedString();
                    }
                    else {
                        number.text = "";
                    }
                }
                else {
                    number.text = Value.ToString();
                }
            }
            else {
                number.text = Value.ToString();
            }
        }

        void OnEnable() {
            Refresh();
        }

        public Slider slider;
        public TMP_Text number;

        public bool hasDefault;
        public int defaultKey;
        public LocalizedString defaultValue;
    }
}
