/*
 * ScrollRect helpers that move the content so a child RectTransform comes into the viewport;
 * ShowRectPosition only computes the content's world position, ShowRect applies it, and ShowLast
 * applies it to the content's last child.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public static class ScrollViewExtensions
    {
        public static void ShowRect(this ScrollRect scrollRect, RectTransform child, Vector2 paddingMin, Vector2 paddingMax)
        {
            Vector3 newPos = scrollRect.ShowRectPosition(child, paddingMin, paddingMax);
            scrollRect.content.position = newPos;
        }

        public static Vector3 ShowRectPosition(this ScrollRect scrollRect, RectTransform rect, Vector2 paddingMin, Vector2 paddingMax)
        {
            RectTransform content = scrollRect.content;
            RectTransform viewport = scrollRect.viewport;

            // Here I compute bounds in world space. But it also works in local space
            Rect childBounds = new Rect(rect.TransformPoint(rect.rect.position), rect.TransformVector(rect.rect.size));
            Rect scrollBounds = new Rect(viewport.TransformPoint(viewport.rect.position), viewport.TransformVector(viewport.rect.size));

            // This is changing the content offset
            Vector2 slack = scrollBounds.size - childBounds.size;
            Vector2 padMin = rect.TransformVector(paddingMin);
            Vector2 padMax = rect.TransformVector(paddingMax);
            Vector2 contentOffset = new Vector2();
            // minOffset goes negative when the child's padded lower or left edge is outside the
            // viewport, maxOffset positive when its upper or right edge is. Example: viewport y 0
            // to 100, child y -30 to -10, no padding: minOffset.y of -30 moves content up 30,
            // maxOffset.y of -110 adds nothing.
            Vector2 minOffset = childBounds.min - scrollBounds.min - padMin;
            Vector2 maxOffset = childBounds.max - scrollBounds.max + padMax;
            if (slack.y > 0 && scrollRect.vertical) {
                contentOffset.y -= Mathf.Min(0, minOffset.y);
                contentOffset.y -= Mathf.Max(0, maxOffset.y);
            }

            // A child taller than the viewport gets no vertical move; horizontally a too-wide
            // child only has its left edge brought in, an exact fit moves nothing, and the result
            // is not clamped to the scroll limits.
            if (scrollRect.horizontal) {
                if (slack.x > 0) {
                    contentOffset.x -= Mathf.Min(0, minOffset.x);
                    contentOffset.x -= Mathf.Max(0, maxOffset.x);
                } else if (slack.x < 0) {
                    contentOffset.x -= Mathf.Min(0, minOffset.x);
                }
            }

            return content.position + new Vector3(contentOffset.x, contentOffset.y);
        }

        public static void ShowLast(this ScrollRect scrollRect)
        {
            RectTransform content = (RectTransform)(scrollRect.content.transform);
            int childCount = content.childCount;
            if (childCount <= 0) {
                return;
            }

            // The last child in hierarchy order must be a RectTransform, or the cast throws.
            RectTransform lastChild = (RectTransform)(content.GetChild(childCount - 1));
            scrollRect.ShowRect(lastChild, Vector2.zero, Vector2.zero);
        }
    }
}
