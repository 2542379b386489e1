/*
 * Describes a map event that changes the party's health by a flat or percentage value, with a
 * target and a flag allowing it to kill, and builds its journal record. A set logEntry is used as
 * it stands. Otherwise the text is a localized wound or recovery message, chosen by the sign of
 * value.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using static NorviVan.Reward;
using UnityEngine.Localization.Tables;

namespace NorviVan
{
    [Serializable]
    public class ChangePartyHealth : MapEventData
    {
        [XmlAttribute]
        [DefaultValue(false)]
        public bool isPercentageValue;

        [XmlAttribute]
        public int value;

        [XmlAttribute]
        [DefaultValue(RewardTarget.Default)]
        public RewardTarget target;

        [XmlAttribute]
        [DefaultValue(false)]
        public bool canKill = false;

        public override StoryJournal.JournalLogRecord GetLogEntry(GameSession session, GameData data)
        {
            string logEntry = this.logEntry;
            var tag = StoryJournal.JournalEventTag.None;
            if (string.IsNullOrEmpty(this.logEntry))
            {
                // Zero counts as recovery: only a negative value is logged as wounds, with the
                // Wounds tag.
                if (value < 0)
                {
                    logEntry = LocalizedMessage.GetEntry("journal/team_wounded")?.GetLocalizedString();
                    tag = StoryJournal.JournalEventTag.Wounds;
                }
                else
                {
                    logEntry = LocalizedMessage.GetEntry("journal/team_recovered_health")?.GetLocalizedString();
                    tag = StoryJournal.JournalEventTag.Medicine;
                }
            }

            return new StoryJournal.JournalLogRecord(logEntry, StoryJournal.JournalEntryType.Event, tag);
        }

        /// <summary>
        /// Overrides the base default of true.
        /// </summary>
        public override bool RepeatOnResume => false;
    }
}
