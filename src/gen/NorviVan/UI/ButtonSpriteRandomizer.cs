/*
 * On Awake, or from the inspector context menu, picks one random variant from config and copies
 * its sprites onto imageWidgets index by index.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class ButtonSpriteRandomizer : MonoBehaviour
    {
        public Image[] imageWidgets;
        public ButtonSpriteRandomizerConfig config;
        
        void Awake()
        {
            Randomize();
        }

        [ContextMenu("RandomizeImages")]
        public void Randomize()
        {
            if (config.variants.Length == 0)
                return;
            
            var variant = Util.RandomElement(config.variants);
            // Pairs only up to the shorter array; a null widget or null sprite leaves that image
            // unchanged.
            for (int i = 0; i < Math.Min(variant.sprite.Length, imageWidgets.Length); i++)
            {
                if (imageWidgets[i] != null && variant.sprite[i] != null)
                {
                    imageWidgets[i].sprite = variant.sprite[i];
                }
            }
        }
    }
}
