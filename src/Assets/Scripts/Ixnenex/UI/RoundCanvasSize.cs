/*
 * Sizes this RectTransform to its parent's rect, rounded up to whole units and, when k is above 1,
 * up to a multiple of k. Update checks every frame but writes only when the parent rect has
 * changed since the last write.
 */
using UnityEngine;

namespace NorviVan
{
	[RequireComponent(typeof(RectTransform))]
	public class RoundCanvasSize : MonoBehaviour
	{
		private RectTransform root;
		private RectTransform canvas;
		private Rect lastSize;

        public int k = 1;

		private void Awake()
		{
			root = GetComponent<RectTransform>();
			// The parent must be a RectTransform, since its rect supplies the size on every
			// refresh.
			canvas = (RectTransform)root.parent;

			Refresh();
		}

		private void OnEnable()
		{
			// Forced so that the size is reapplied even when the parent rect matches the cached
			// one.
			Refresh(true);
		}

		/// <summary>
		/// Example: 1001 with m = 4 has remainder 1 and becomes 1004; exact multiples come back
		/// unchanged.
		/// </summary>
		private int RoundUpToMultiple(int value, int m)
		{
            int remainder = value % m;
            if (remainder > 0)
			{
				value += m - remainder;
			}
			return value;
		}

		public void Refresh(bool force = false)
		{
			var canvasSize = canvas.rect;

            if (canvasSize != lastSize || force)
			{
				lastSize = canvasSize;

                int newWidth = Mathf.CeilToInt(canvasSize.width);
                int newHeight = Mathf.CeilToInt(canvasSize.height);

                if(k > 1)
                {
                    newWidth = RoundUpToMultiple(newWidth, k);
                    newHeight = RoundUpToMultiple(newHeight, k);
                }

                root.sizeDelta = new Vector2(newWidth, newHeight);
            }
		}

		// Update is called once per frame
		public void Update()
		{
			Refresh();
		}
	}
}
