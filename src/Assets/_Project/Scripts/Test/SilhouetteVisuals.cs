/*
 * Each frame, uses the drawn unit's strategy status amount as an index into colors and tints the
 * light sprite with that color.
 */
using UnityEngine;

namespace NorviVan
{
    public class SilhouetteVisuals : MonoBehaviour
    {
        CombatUnitDrawer drawer;
        private const string STRATEGY_STATE = "cw.silhouette_strategy";

        public GameObject[] lightLayers;
        public SpriteRenderer lightColorSprite;

        public Color[] colors;

        private void Awake()
        {
            drawer = GetComponent<CombatUnitDrawer>();
        }

        private void Update()
        {
            if (!drawer || drawer.unit == null)
                return;

            var mode = drawer.unit.StatusAmount(STRATEGY_STATE);

            // Example: an amount of 2 with three colors picks colors[2]; a negative amount or one
            // past the end leaves the current tint unchanged.
            if (mode >= 0 && mode < colors.Length)
            {
                lightColorSprite.color = colors[mode];
            }
        }
    }
}
