/*
 * Asset listing sprite variants; each variant's sprite array lines up by index with
 * ButtonSpriteRandomizer's imageWidgets.
 */
using System;
using UnityEngine;

namespace NorviVan.UI
{
    [CreateAssetMenu(fileName = "ButtonSpriteRandomizerConfig", menuName = "NorviVan/ButtonSpriteRandomizerConfig", order = 0)]
    public class ButtonSpriteRandomizerConfig : ScriptableObject
    {
        public Variant[] variants;

        [Serializable]
        public struct Variant
        {
            public Sprite[] sprite;
        }

    }
}
