/*
 * Holds a header and left and right text fields for a tooltip; it has no logic of its own.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

using TMPro;

namespace NorviVan.UI
{
    public class DamageNumberTooltip : MonoBehaviour
    {
        public TMP_Text header;
        public TMP_Text leftText;
        public TMP_Text rightText;
    }
}
