/*
 * Shows one emotion and its value as a list row, taking the icon, localized name and tooltip from
 * an EmotionVisuals asset entry matched by emotion.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using TMPro;

using NorviVan.Conversations;

namespace NorviVan.UI
{
    class EmotionListItem : DataItemDisplayBase<System.Collections.Generic.KeyValuePair<NorviVan.Conversations.Emotion, int>>
    {
        public TMP_Text text;
        public UITextHint tooltip;
        public Image icon;
        public EmotionVisuals visualConfig;
        public override void SetData(object data)
        {
            base.SetData(data);
            var item = visualConfig.GetEmotion(Data.Key);
            // A value of 3, for example, gives the localized name followed by " 3".
            text.text = $"{item.name.GetLocalizedString()} {Data.Value}";
            var tooltipText = item.tooltip.GetLocalizedString();
            tooltip.tooltipDesc = tooltipText;
            // The tooltip is switched off when its localized text is null or empty.
            tooltip.enabled = !string.IsNullOrEmpty(tooltipText);
            icon.sprite = item.icon;
        }
    }

    [CreateAssetMenu(fileName = "EmotionVisuals", menuName = "NorviVan/EmotionVisuals", order = 0)]
    public class EmotionVisuals : ScriptableObject
    {
        [System.Serializable()]
        public class Item
        {
            public Emotion emotion;
            public Sprite icon;
            public LocalizedString name;
            public LocalizedString tooltip;
        }
        public Item[] emotions;

        /// <summary>
        /// A linear scan that returns the first entry for that emotion, or null when none matches.
        /// </summary>
        public Item GetEmotion(Emotion emotion)
        {
            foreach (var em in emotions)
            {
                if (em.emotion == emotion)
                    return em;
            }
            return null;
        }
    }
}
