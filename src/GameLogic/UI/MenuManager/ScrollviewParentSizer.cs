/*
 * Keeps this object sized to the scroll view's content plus padding on each enabled axis. Update
 * calls DoResize whenever the content size differs from the last one handled; the result goes to
 * the LayoutElement's preferred size if one is set, otherwise to this RectTransform's sizeDelta.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollviewParentSizer : MonoBehaviour
    {
        public ScrollRect scrollview;

        public LayoutElement layoutElement;

        public Vector2 minSize = new Vector2(-1, -1);
        public Vector2 maxSize = new Vector2(-1, -1);

        public Vector2 padding = Vector2.zero;

        private Vector2 lastSize = Vector2.zero;

        public bool horizontal;
        public bool vertical;

        /// <summary>
        /// Limits of zero or less, such as the default -1, are ignored. Example: content 300,
        /// padding 20, min 100, max 250 gives 320, kept by the minimum and cut to 250.
        /// </summary>
        private float CalcSize(float content, float minSize, float maxSize, float padding) {
            float v = content + padding;
            if (minSize > 0) {
                v = Mathf.Max(minSize, v);
            }
            if (maxSize > 0) {
                v = Mathf.Min(maxSize, v);
            }
            return v;
        }

        [ContextMenu("Refresh now")]
        public void DoResize() {
            RectTransform contentRectTransform = scrollview.content;
            Vector2 size = contentRectTransform.rect.size;

            RectTransform s = (RectTransform)transform;
            Vector2 s2 = s.sizeDelta;
            if (vertical) {
                s2.y = CalcSize(size.y, minSize.y, maxSize.y, padding.y);
            }
            if (horizontal) {
                s2.x = CalcSize(size.x, minSize.x, maxSize.x, padding.x);
            }

            if (layoutElement != null) {
                if (vertical) {
                    layoutElement.preferredHeight = s2.y;
                }
                if (horizontal) {
                    layoutElement.preferredWidth = s2.x;
                }
            } else {
                s.sizeDelta = s2;
            }

            // lastSize stores the content size, not the result, so changed padding or limits apply
            // only after the content changes or a manual refresh.
            lastSize = size;
        }

        void Update() {
            RectTransform contentRectTransform = scrollview.content;
            Vector2 size = contentRectTransform.rect.size;

            if (size != lastSize) {
                DoResize();
            }
        }
    }
}
