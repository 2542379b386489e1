/*
 * Shows a target preview's amount text. The text is hidden when there is no preview item, the item
 * is marked notAttack, or the amount string is empty.
 */
using NorviVan;
using TMPro;
using UnityEngine;

namespace NorviVan
{
    class TargetingMarker : MonoBehaviour
    {
        public TMP_Text damageText;

        public void RefreshFrom(CombatUnitDrawer.TargetPreviewItem previewItem)
        {
            if (previewItem == null || previewItem.notAttack || string.IsNullOrEmpty(previewItem.amountString))
            {
                damageText.gameObject.SetActive(false);
                return;
            }

            damageText.gameObject.SetActive(true);
            damageText.text = previewItem.amountString;
        }
    }
}
