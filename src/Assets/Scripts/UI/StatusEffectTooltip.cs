/*
 * Shows status effects as tooltip rows. StatusEffectInfoGroup pairs each effect from a start index
 * onward with a null config and hands the list to a DataItemContainer, whose StatusEffectTooltip
 * items render the entries. A null config makes the item use the effect's own config. Show fills
 * in the header, the evaluated description and the icon.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class StatusEffectInfoGroup : MonoBehaviour
    {
        public DataItemContainer container;
        public ScrollRect scrollView;

        List<(StatusEffect, StatusEffectConfig)> data = new List<(StatusEffect, StatusEffectConfig)>();

        /// <summary>
        /// skip drops the leading entries; a skip at or past the count gives an empty list. A
        /// normalized vertical position of 0 scrolls the view to the bottom.
        /// </summary>
        public void Show(List<StatusEffect> effects, int skip = 0)
        {
            data.Clear();
            for (int i = skip; i < effects.Count; ++i)
            {
                data.Add((effects[i], null));
            }
            container.SetData(data);
            scrollView.verticalNormalizedPosition = 0f;
        }
    }

    public class StatusEffectTooltip : DataItemDisplayBase<(StatusEffect, StatusEffectConfig)>
    {
        public TextMeshProUGUI header;
        public TextMeshProUGUI text;
        public Image image;

        /// <summary>
        /// An explicit config wins over the effect's own. With neither available, the method
        /// returns early and leaves the earlier content in place.
        /// </summary>
        public void Show(StatusEffect effect, StatusEffectConfig config = null)
        {
            if (config == null && effect != null)
            {
                config = effect.config;
            }
            if (config == null)
            {
                return;
            }
            long amount = 0;
            if (effect != null)
            {
                amount = effect.Amount;
            }
            // Stacks show only above 1, as "Name (3)"; a single stack shows just the name.
            if (amount > 1)
            {
                header.text = $"{config.Name} ({amount})";
            }
            else
            {
                header.text = config.Name;
            }
            text.text = config.description?.GetLocalizedString(effect.evalContext);
            Sprite sprite = null;
            if (!string.IsNullOrEmpty(config.icon))
            {
                sprite = SceneSingleton<ResourceManager>.instance.GetSprite(config.icon);
            }
            // A missing or unresolved icon keeps the previous sprite. A found sprite also resizes
            // the image to the sprite's native size.
            if (sprite != null)
            {
                image.sprite = sprite;
                image.rectTransform.sizeDelta = sprite.rect.size;
            }
        }

        public override void SetData(object data)
        {
            base.SetData(data);
            Show(Data.Item1, Data.Item2);
        }
    }
}
