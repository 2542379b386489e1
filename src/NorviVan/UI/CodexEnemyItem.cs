/*
 * List row for one enemy codex entry: after the base stores the entry, the row shows the unit's
 * name and, while unread, a new-marker for an encountered entry, or "???" with no marker until it
 * is encountered. Selecting the row hides the marker.
 */
using NorviVan.UI;
using static NorviVan.Expression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class CodexEnemyItem : DataItemDisplayBase<CodexEnemyItem.EnemyData>, ISelectHandler
    {
        public TMP_Text text;
        public GameObject newIndicator;
        public override void SetData(object data)
        {
            base.SetData(data);
            if (Data == null)
                return;
            
            if (Data.state.encountered)
            {
                text.text = Data.unit.NameWithFallback;

                // The marker shows only while read is false. The tab sets read once it displays
                // this entry.
                newIndicator.SetActive(!Data.state.read);
            }
            else{
                text.text = "???";
                newIndicator.SetActive(false);
            }
        }
        public void OnSelect(BaseEventData eventData)
        {
            newIndicator.SetActive(false);
        }
        public class EnemyData
        {
            public CombatUnitConfig unit;
            public CodexItemState state;
        }
    }
}
