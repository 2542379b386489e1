/*
 * Shows progress toward an unlock as a fill bar and a "value/max" label. Call SetMaxValue before
 * SetValue, because the fill uses the stored maximum, which starts at 1.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class UnlockProgressIndicator : MonoBehaviour
    {
        public TMP_Text progressText;
        public Image bar;
        public Image portrait;

        int maxValue = 1;

        public void SetMaxValue(int v)
        {
            maxValue = v;
        }

        public void SetValue(int v)
        {
            // Example: max 4 and value 3 give fill 0.75 and "3/4". A maximum of zero gives a full
            // bar. The label is clamped, so value 6 of 4 reads "4/4".
            float fill = maxValue > 0 ? (float)v / maxValue : 1f;
            v = Math.Min(v, maxValue);
            bar.fillAmount = fill;
            progressText.text = $"{v}/{maxValue}";
        }
    }
}
