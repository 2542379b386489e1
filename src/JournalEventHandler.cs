/*
 * Writes special entries into a StoryJournal. HandleSpecialJournalEvent looks for a table entry
 * matching both event type and parameter and logs its localized text. Without a match, a
 * StoryStart event falls back to a generic line naming the unit, and other types record nothing.
 * Both paths shift the current day's combat summary position so the summary lands below the new
 * line.
 */
using System.Linq;
using NorviVan;
using NorviVan.UI;
using UnityEngine;

#nullable enable

public static class JournalEventHandler
{
	public enum EventType
	{
		StoryStart,
		Encounter,
	};

	public class JournalEventEntry
	{
		public EventType eType;
		public string? parameter;
		public string? key;
	};

	private static readonly JournalEventEntry[] eventDatabase =
	{
		new() { eType = EventType.StoryStart, parameter = "cw.char_bat", key = "journal/journey_started/char_bat" },
		new() { eType = EventType.StoryStart, parameter = "cw.axe_person", key = "journal/journey_started/char_axe" },
		new() { eType = EventType.StoryStart, parameter = "cw.char_rifle", key = "journal/journey_started/char_rifle" },
	};

	/// <summary>
	/// Record a special event in the journal.
	/// </summary>
	public static void HandleSpecialJournalEvent(StoryJournal j, EventType eType, string? param = null)
	{
		// A null param matches only entries whose parameter is null.
		var entry = eventDatabase.FirstOrDefault(x => x.eType == eType && x.parameter == param);
		var combatData = GameData.instance.combatData;

		if (entry != null)
		{
			var currentDay = j.days.Last();
			// The new NewTeammate line is appended to the day's text, so the summary slot moves
			// one line down past it.
			currentDay.combatSummaryLinePosition++;

			j.AddLogRecord(new(LocalizedMessage.GetEntry(entry.key).GetLocalizedString(),
				StoryJournal.JournalEntryType.NewTeammate, StoryJournal.JournalEventTag.None));
			// Returning here keeps the generic line from also being written.
			return;
		}

		// no definition for a specific type of unit is given, handle it as a generic event
		if (eType == EventType.StoryStart)
		{
			var currentDay = j.days.Last();
			currentDay.combatSummaryLinePosition++;

			// If no unit has this id, the raw param is shown instead.
			var unitIdOrName = combatData.units.ItemById(param)?.NameWithFallback ?? param;
			j.AddLogRecord(new(LocalizedMessage.GetEntry("journal/journey_started/generic")
					.GetLocalizedString(unitIdOrName),
				StoryJournal.JournalEntryType.NewTeammate, StoryJournal.JournalEventTag.None));
		}
	}

	// For when the characters have decided to cave in
	public static void GameOverPartyMembersDied()
	{
		var journal = Profile.GetSession().storyJournal;
		// Ending first places the combat summary before the team-died line.
		journal.EndJournal();
		journal.AppendPlainTextRecord(LocalizedMessage.GetEntry("journal/team_died").GetLocalizedString());
	}
}
