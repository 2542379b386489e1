/*
 * Configures a map combat encounter: its categories, relative difficulty, an optional modifier, a
 * victory follow-up event, a reward group with a score range, victory texts and whether rewards
 * are delayed. Its journal record is of type Combat.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace NorviVan
{
    [Serializable]
    public class MapCombatEvent : MapEventData
    {
        /// <summary>
        /// Never null: an unset list reads as DEFAULT_CATEGORIES. The property is ignored by XML,
        /// so serialization goes through _categories.
        /// </summary>
        [XmlIgnore]
        public string[] Categories
        {
            get { return _categories ?? DEFAULT_CATEGORIES; }
            set { _categories = value; }
        }

        public static readonly string[] DEFAULT_CATEGORIES = {"default"};

        [DefaultValue(0)]
        public int relativeDifficulty = 0;

        [XmlElement("category")]
        public string[] _categories;

        [DefaultValue(null)]
        public string encounterModifier = null;

        [XmlAttribute]
        public string afterVictoryEventId = "";

        public string victoryRewardGroupId = "";

        [DefaultValue(-1)]
        public int rewardScoreMin = -1;

        [DefaultValue(-1)]
        public int rewardScoreMax = -1;

        public string victoryHeader = "";
        
        public string victoryText = "";

        [DefaultValue(false)]
        public bool delayRewards = false;

        public override StoryJournal.JournalLogRecord GetLogEntry(GameSession session, GameData data)
        {
            if (string.IsNullOrEmpty(logEntry))
            {
                // An empty logEntry still yields a Combat record, with empty text and tag None,
                // rather than null.
                return new StoryJournal.JournalLogRecord("", StoryJournal.JournalEntryType.Combat, StoryJournal.JournalEventTag.None);
            }
            return new StoryJournal.JournalLogRecord(logEntry, StoryJournal.JournalEntryType.Combat, StoryJournal.JournalEventTag.Danger);
        }
    }
}
