/*
 * Map event that refers to another event by refID and carries a checkCondition flag. It yields a
 * journal record only when logEntry is set, and null otherwise.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace NorviVan
{
    [Serializable]
    public class MapRefEvent : MapEventData
    {
        [XmlAttribute]
        public string refID;

        [XmlAttribute]
        [DefaultValue(false)]
        public bool checkCondition = false;

        public override StoryJournal.JournalLogRecord GetLogEntry(GameSession session, GameData data)
        {
            if (string.IsNullOrEmpty(logEntry))
            {
                return null;
            }
            return new StoryJournal.JournalLogRecord(logEntry, StoryJournal.JournalEntryType.Event, StoryJournal.JournalEventTag.None);
        }
    }
}
