/*
 * Fills a unit's info panel with its name, localized health text, stats and optional description.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;

namespace NorviVan.UI
{
    public class UnitInfoPanel : MonoBehaviour
    {
        public TMP_Text nameField;
        public TMP_Text health;
        public TMP_Text otherText;
        public StatBox statBox;
        public Image healthBar;
        public LocalizedString healthMessage;

        public void SetData(CombatUnit unit)
        {
            nameField.text = unit.config.NameWithFallback;
            health.text = healthMessage.GetLocalizedString(unit.health,unit.maxHealth);
            // Float division gives the bar fraction: 30 of 120 health fills a quarter of the bar.
            var p = unit.health / (float) unit.maxHealth;
            healthBar.fillAmount = p;
            statBox.SetData(unit.stats,true);
            var text = "";
            // A missing config or description leaves the text empty.
            if (unit?.config?.description?.GetLocalizedString() is string desc)
            {
                text = desc;
            }

            otherText.text = text;
        }
    }
}
