/*
 * Sets a GridLayoutGroup's spacing on one axis so that constraintCount cells plus padding exactly
 * fill this RectTransform. It recomputes whenever the layout system asks for either axis, and only
 * in play mode.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan
{
    // adjust spacing so it fills the available space, as a multiple of cell size
    public class FlexGridSpacing : MonoBehaviour, ILayoutSelfController, ILayoutController
    {
        public bool vertical;

        public void SetLayoutHorizontal()
        {
            Recalc();
        }

        public void SetLayoutVertical()
        {
            Recalc();
        }

        void Recalc()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            var grid = GetComponent<GridLayoutGroup>();
            if (!grid)
            {
                return;
            }

            int multiple = grid.constraintCount;
            // At least two cells are needed along the axis, because the free space is split among
            // count minus one gaps.
            if (multiple < 2)
            {
                return;
            }

            var parent = transform as RectTransform;
            
            Vector2 spacing = grid.spacing;

            if (vertical)
            {
                spacing.y = Mathf.Floor((parent.rect.height - grid.cellSize.y * multiple - grid.padding.top - grid.padding.bottom) / (multiple - 1));
            }
            else
            {
                // Example: width 500, cells 100 wide, 3 columns and padding 10 + 10 give
                // floor((500 - 300 - 20) / 2) = 90.
                spacing.x = Mathf.Floor((parent.rect.width - grid.cellSize.x * multiple - grid.padding.right - grid.padding.left) / (multiple - 1));
            }

            grid.spacing = spacing;
        }
    }
}
