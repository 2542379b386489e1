/*
 * Copies the parent RectTransform's height and/or width into this object's LayoutElement minimum
 * size, once when enabled and again one frame later, so a parent size settled during that frame's
 * layout is picked up; the parent must be a RectTransform.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    [RequireComponent(typeof(LayoutElement))]
    public class MinSizeSync : MonoBehaviour
    {
        private LayoutElement layout;

        public bool height;
        public bool width;

        private void RefreshSize() {
            Rect rect = (transform.parent as RectTransform).rect;
            if (height) {
                layout.minHeight = rect.height;
            }
            if (width) {
                layout.minWidth = rect.width;
            }
        }

        void Awake() {
            layout = GetComponent<LayoutElement>();
        }

        System.Collections.IEnumerator DelayedRefresh() {
            yield return null;
            RefreshSize();
        }

        void OnEnable() {
            RefreshSize();
            StartCoroutine(DelayedRefresh());
        }
    }
}
