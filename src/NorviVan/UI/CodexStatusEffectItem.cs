/*
 * List row for one status effect codex entry. Encountered entries show the effect's name, its icon
 * from the resource manager sized to the sprite's pixel rect, and a new-marker while unread. Other
 * entries show "???" with the icon and marker hidden. Selecting the row hides the marker.
 */
using NorviVan.UI;
using static NorviVan.Expression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class CodexStatusEffectItem : DataItemDisplayBase<CodexStatusEffectItem.EffectData>, ISelectHandler
    {
        public TMP_Text text;
        public Image icon;

        public GameObject newIndicator;
        public override void SetData(object data)
        {
            base.SetData(data);
            // When the base leaves Data null, the row returns early and keeps whatever it showed
            // before.
            if (Data == null)
                return;
            
            if (Data.state.encountered)
            {
                text.text = Data.effect.Name;
                icon.enabled = true;
                icon.sprite = SceneSingleton<ResourceManager>.instance.GetSprite(Data.effect.icon);
                
                var sprite = icon.sprite;
                // A missing sprite leaves the icon at its previous size.
                if(sprite != null){
                    icon.rectTransform.sizeDelta = sprite.rect.size;
                }

                newIndicator.SetActive(!Data.state.read);

            }
            else{
                text.text = "???";
                icon.enabled = false;
                newIndicator.SetActive(false);
            }
        }
        public void OnSelect(BaseEventData eventData)
        {
            newIndicator.SetActive(false);
        }

        public class EffectData
        {
            public StatusEffectConfig effect;
            public CodexItemState state;
        }
    }
}
