/*
 * Shows a ScrollRect's top and bottom indicator objects according to whether more content lies
 * beyond each end, and hides both when the content fits in the viewport.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    [RequireComponent(typeof(ScrollRect))]
    public class ScrollFader : MonoBehaviour
    {
        private const float EPS=0.0001f;
        private ScrollRect scroll;
        public GameObject top;
        public GameObject bottom;

        public bool resetPositionOnEanble=false;

        public bool horizontal=false;

        void Awake() {
            scroll = GetComponent<ScrollRect>();
        }

        // Update is called once per frame
        void Update () {
            RectTransform content = scroll.content;
            RectTransform viewport = scroll.viewport;

            float position;

            if (!horizontal) {
                if (content.rect.height <= viewport.rect.height) {
                    top.SetActive(false);
                    bottom.SetActive(false);
                    return;
                }
                position = scroll.verticalNormalizedPosition;
            } else {
                if (content.rect.width <= viewport.rect.width) {
                    top.SetActive(false);
                    bottom.SetActive(false);
                    return;
                }
                position = scroll.horizontalNormalizedPosition;
            }

            // Normalized positions run from 0 to 1 with vertical 1 at the top; EPS treats values
            // within 0.0001 of an end as that end. In horizontal mode top shows until fully
            // scrolled right and bottom until fully left.
            bool topActive = position < 1 - EPS;
            bool bottomActive = position > EPS;

            top.SetActive(topActive);
            bottom.SetActive(bottomActive);
        }

        void OnEnable() {
            if (resetPositionOnEanble) {
                // Vector2.up sets horizontal to 0 and vertical to 1.
                scroll.normalizedPosition = Vector2.up;
            }
        }

    }
}
