/*
 * Picks the navigation target in a direction from a RectTransform by comparing centre lines rather
 * than centre points. Each rect is shrunk to the segment along its middle (LineRect), and the
 * shortest offset between two segments is measured (LineLineMove). Each eligible Selectable is
 * scored by how far that offset points along the direction, divided by its squared length, so
 * close and well-aligned targets score highest. Every WorldRect call shares the static tmpCorners
 * buffer.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class BetterSelection : Selectable
    {
        /// <summary>
        /// Reused by every WorldRect call so no array is allocated per query.
        /// </summary>
        static Vector3[] tmpCorners = new Vector3[4];
        static Rect WorldRect(RectTransform tr)
        {
            // Only opposite corners 0 and 2 are read; taking min and max keeps width and height
            // positive even when the transform is flipped.
            tr.GetWorldCorners(tmpCorners);
            var xMin = Mathf.Min(tmpCorners[0].x, tmpCorners[2].x);
            var yMin = Mathf.Min(tmpCorners[0].y, tmpCorners[2].y);
            var xMax = Mathf.Max(tmpCorners[0].x, tmpCorners[2].x);
            var yMax = Mathf.Max(tmpCorners[0].y, tmpCorners[2].y);

            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        static Vector2 LineLineMove(Rect a, Rect b)
        {
            // True when the two rects' projections overlap on the x axis, touching edges included;
            // yAxis is the same test on y.
            var xAxis = b.xMin <= a.xMax && b.xMax >= a.xMin;
            var yAxis = b.yMin <= a.yMax && b.yMax >= a.yMin;

            // Overlapping or touching rects give zero, which FindSelectable then rejects because
            // the dot product is 0.
            if (xAxis && yAxis)
                return Vector2.zero;

            if (xAxis)
            {
                // Signed vertical gap: with a spanning y 0..1 and b spanning y 3..4 this is 3 - 1
                // = 2; with b below a it comes out negative.
                var o = a.yMax < b.yMin ? b.yMin - a.yMax : b.yMax - a.yMin;
                return new Vector2(0, o);
            }

            if (yAxis)
            {
                var o = a.xMax < b.xMin ? b.xMin - a.xMax : b.xMax - a.xMin;
                return new Vector2(o, 0);
            }

            // No overlap on either axis: keep the shortest of the four offsets between the min and
            // max corners of b and a.
            var where = b.min - a.min;
            var posMin = b.max - a.min;
            if (posMin.sqrMagnitude < where.sqrMagnitude)
                where = posMin;
            posMin = b.min - a.max;
            if (posMin.sqrMagnitude < where.sqrMagnitude)
                where = posMin;
            posMin = b.max - a.max;
            if (posMin.sqrMagnitude < where.sqrMagnitude)
                where = posMin;
            return where;
        }

        static Rect LineRect(RectTransform from)
        {
            var rect = WorldRect(from);

            // Wide or square rect: a horizontal segment inset by half the height at each end, e.g.
            // a 100x20 rect at (0,0) becomes the line from (10,10) to (90,10), and a square
            // collapses to its centre point.
            if (rect.width >= rect.height)
            {
                var width = rect.width - rect.height;
                return new Rect(rect.x + rect.height / 2, rect.y + rect.height / 2, width, 0);
            }

            // Tall rect: the vertical counterpart, inset by half the width at each end.
            var height = rect.height - rect.width;
            return new Rect(rect.x + rect.width / 2, rect.y + rect.width / 2, 0, height);
        }

        public static Selectable FindSelectable(RectTransform from, Vector2 direction)
        {
            // A zero direction normalizes to zero, so every dot is 0 and the result is null.
            direction = direction.normalized;
            var fromLine = LineRect(from);

            var maxScore = Mathf.NegativeInfinity;
            var maxScorei = 0.0f;
            Selectable result = null;

            // Walks Selectable's protected static registry, which this subclass can read.
            for (int i = 0; i < Selectable.s_SelectableCount; ++i)
            {
                Selectable sel = Selectable.s_Selectables[i];

                if (sel.gameObject == from.gameObject)
                    continue;

                if (!sel.IsInteractable())
                    continue;

                if (sel.navigation.mode == Navigation.Mode.None)
                    continue;
                
                var seltm = sel.transform as RectTransform;
                if (seltm == null)
                    continue;

                var selLine = LineRect(seltm);

                var where = LineLineMove(fromLine, selLine);

                var dot = Vector3.Dot(direction, where);

                // Skips targets behind or level with the direction, including overlapping ones
                // whose offset is zero.
                if (dot <= 0)
                    continue;

                // Dot over squared distance: along direction (1,0), an offset (10,0) scores 10/100
                // = 0.1 and (20,0) scores 0.05, so the nearer target wins.
                maxScorei = dot / where.sqrMagnitude;

                // The strict comparison keeps the earlier candidate on ties; result stays null if
                // nothing qualifies.
                if (!(maxScorei > maxScore))
                    continue;

                maxScore = maxScorei;
                result = sel;
            }

            return result;
        }
    }
}
