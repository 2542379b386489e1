/*
 * Holds a second RectTransform, actualSize, beside its own required RectTransform.
 */
using UnityEngine;

namespace NorviVan.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class TooltipSizeOverride : MonoBehaviour
    {
        public RectTransform actualSize;
    }
}
