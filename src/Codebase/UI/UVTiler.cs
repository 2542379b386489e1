/*
 * Makes a RawImage tile its texture by resizing uvRect so the texture repeats once per
 * texture-sized area, scaled by sizeMultiplier. It is recalculated on enable and whenever the rect
 * is resized.
 */
using UnityEngine.UI;
using UnityEngine;

namespace NorviVan.UI {
    /// To allow tiling of RawImages.
    [Blackjack.Documentable("UI")] public class UIUVTiler : RawImage {
        public Vector2 sizeMultiplier = new Vector2(1, 1);

        void RefreshTiling()
        {
            var size = rectTransform.rect.size;
            if (size.x > 0f && size.y > 0f && this.texture != null) {
                var tex = new Vector2(this.texture.width, this.texture.height);
                var narrower = this.uvRect;
                // Example: a 200x100 rect, a 50x50 texture and multiplier (1,1) give a UV size of
                // (4,2), tiling four by two; the UV offset is kept.
                narrower.size = size / tex * sizeMultiplier;
                this.uvRect = narrower;
            }
        }

        protected override void OnRectTransformDimensionsChange()
        {
            RefreshTiling();
            base.OnRectTransformDimensionsChange();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            RefreshTiling();
        }
    }
}
