/*
 * Map event for finding a shelter. Without a logEntry, its journal record is a localized shelter
 * message tagged Shelter; a set logEntry is tagged Danger instead.
 */
using System;

namespace NorviVan
{
    [Serializable]
    public class MapShelter : MapEventData
    {
        public override StoryJournal.JournalLogRecord GetLogEntry(GameSession session, GameData data)
        {
            if (string.IsNullOrEmpty(logEntry))
            {
                return new StoryJournal.JournalLogRecord(LocalizedMessage.GetEntry("journal/team_found_shelter").GetLocalizedString(), StoryJournal.JournalEntryType.Event, StoryJournal.JournalEventTag.Shelter);
            }
            return new StoryJournal.JournalLogRecord(logEntry, StoryJournal.JournalEntryType.Event, StoryJournal.JournalEventTag.Danger);
        }
    }
}
