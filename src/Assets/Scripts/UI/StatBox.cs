/*
 * Shows a character's stats as a list and lets the player spend free inspiration points on main
 * stats. StatBox.SetData reads each configured stat from BaseStats, fills reusable StatValue
 * entries and passes them to the DataItemContainer on the same GameObject. Each StatBoxItem shows
 * one entry. Pressing its increase button sends a StatClickedEvent up the hierarchy to the nearest
 * IStatButtonClickHandler.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace NorviVan.UI
{
    /// <summary>
    /// Event raised by an increase button; it carries the stat ID and the entry that was shown for
    /// that stat.
    /// </summary>
    public class StatClickedEvent : BaseEventData
    {
        public string statID;
        public StatBox.StatValue info;

        public StatClickedEvent(string statID, EventSystem eventSystem = null) : base(eventSystem)
        {
            this.statID = statID;
        }
    }

    public interface IStatButtonClickHandler : IEventSystemHandler
    {
        void OnStatUpgradeClicked(StatClickedEvent ev);

        /// <summary>
        /// Adapter with the signature ExecuteEvents expects; the cast assumes the event data is a
        /// StatClickedEvent.
        /// </summary>
        public static void SendClickedEvent(IStatButtonClickHandler handler, BaseEventData eventData)
        {
            handler.OnStatUpgradeClicked((StatClickedEvent)eventData);
        }
    }

    public class StatBox : MonoBehaviour
    {
        [System.Serializable]
        public class StatDisplayItem
        {
            public string statId;
            public LocalizedString longName;
            public LocalizedString description;
        }

        /// <summary>
        /// One displayed row; cost is -1 when no increase is offered.
        /// </summary>
        public class StatValue
        {
            public StatDisplayItem description;
            public int value;
            public bool showIncrease;
            public bool allowIncrease;
            public int cost;
        }

        /// <summary>
        /// Sets the display order and labels; only stats listed here are ever shown.
        /// </summary>
        public StatDisplayItem[] statBoxes;
        DataItemContainer dataContainer;
        /// <summary>
        /// Reused between calls and only ever grows; the count passed to the container marks how
        /// many entries are current.
        /// </summary>
        List<StatValue> values = new List<StatValue>();

        /// <summary>
        /// With hide0, stats whose value is zero or less are skipped. An increase is shown only for
        /// main stats below their max, and only when unassigned points exist and allowChanges is
        /// set. It is allowed only if free points cover the price of priceIncrease plus one.
        /// Example: priceIncrease 1 gives price 2. With 2 free points the increase is allowed; with
        /// 1 it shows cost 2 but is not allowed.
        /// </summary>
        public void SetData(BaseStats stats, bool hide0 = true, bool allowChanges = false)
        {
            if (dataContainer == null)
            {
                dataContainer = GetComponent<DataItemContainer>();
            }
            int freePoints = stats.GetStatValue("FREE_INSP");
            bool canAssign = stats.HaveUnassignedInspirationPoints() && allowChanges;
            int count = 0;
            bool anyAllowed = false;
            foreach (var item in statBoxes)
            {
                int value = stats.GetStatValue(item.statId);
                if (value <= 0 && hide0)
                {
                    continue;
                }
                var stat = stats.GetStat(item.statId);
                if (count >= values.Count)
                {
                    values.Add(new StatValue());
                }
                var statValue = values[count];
                statValue.description = item;
                statValue.value = value;
                statValue.showIncrease = canAssign && BaseStats.MAIN_STATS.Contains(item.statId) && stat.EffectiveValue < stat.maxValue;
                int price = stat.priceIncrease + 1;
                statValue.allowIncrease = statValue.showIncrease && canAssign && freePoints >= price;
                anyAllowed |= statValue.allowIncrease;
                statValue.cost = statValue.showIncrease ? price : -1;
                count++;
            }
            // If no stat is affordable, increase markers are cleared on every entry in the list,
            // so no costs are shown at all.
            if (!anyAllowed)
            {
                foreach (var statValue in values)
                {
                    if (statValue != null)
                    {
                        statValue.showIncrease = false;
                    }
                }
            }
            dataContainer.SetData(values, count);
        }
    }

    internal class StatBoxItem : DataItemDisplayBase<StatBox.StatValue>
    {
        public TMP_Text text;
        public TMP_Text valuBox;
        public TMP_Text cost;
        public UITextHint tooltip;
        public Button increaseButton;
        public Image animationOutline;
        public LocalizedString costText;

        void Awake()
        {
            increaseButton.onClick.AddListener(OnIncreaseClick);
        }

        public override void SetData(object data)
        {
            base.SetData(data);
            // Falls back to the raw stat ID when no long name is set, and the tooltip reuses the
            // resulting label as its title.
            text.text = this.data.description.longName.IsEmpty ? this.data.description.statId : this.data.description.longName.GetLocalizedString();
            valuBox.text = this.data.value.ToString();
            tooltip.tooltipName = text.text;
            tooltip.tooltipDesc = this.data.description.description.IsEmpty ? "" : this.data.description.description.GetLocalizedString();
            // The button appears only when the increase is affordable, while the cost label
            // follows showIncrease. So a stat shown but not affordable displays its cost with no
            // button.
            increaseButton.gameObject.SetActive(this.data.allowIncrease);
            increaseButton.interactable = this.data.allowIncrease;
            if (Data.showIncrease)
            {
                cost.text = costText.GetLocalizedString(Data.cost);
                cost.gameObject.SetActive(true);
                return;
            }
            cost.gameObject.SetActive(false);
        }

        /// <summary>
        /// ExecuteHierarchy walks up from this item and stops at the first object that has an
        /// IStatButtonClickHandler.
        /// </summary>
        void OnIncreaseClick()
        {
            var ev = new StatClickedEvent(data.description.statId);
            ev.info = Data;
            ExecuteEvents.ExecuteHierarchy<IStatButtonClickHandler>(gameObject, ev, IStatButtonClickHandler.SendClickedEvent);
        }
    }
}
