/*
 * Keeps a day-by-day journal. Each day holds display strings, the raw JournalLogRecords behind
 * them, and a combat count. The constructor opens the first day. Daybreak closes the current day
 * by inserting a combat summary at combatSummaryLinePosition and adding a day-end line, then opens
 * a new day. AddLogRecord routes each record by type and tag into the last day's text and then
 * stores it raw. Serialization writes the days array, and ToString joins every record with
 * newlines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorviVan;
using UnityEngine;

using Random = UnityEngine.Random;

// Journal records data about everything that happens on the journey.
// It is an invisible object updated during the game, and has a method to turn it into a colorful and readable form
public class StoryJournal : IIxnenexSerializable
{
	public enum JournalEntryType : short
	{
		Generic,
		NewTeammate,
		Combat,
		EmotionChange,
		Event,
		DayTravel,
		Log,
	}

	public enum JournalEventTag : short
	{
		None,
		Food,
		Resources,
		Trinket,
		Other,
		Shelter,
		Medicine,
		Wounds,
		Important,
		Danger,
		Text,
	}

	public class JournalDayRecord : IIxnenexSerializable
	{
		public List<string> records;
		public List<JournalLogRecord> rawRecords;

		public int combatAmount;

		/// <summary>
		/// With records "---", "A", "B", the default 2 inserts the summary between "A" and "B".
		/// </summary>
		public int combatSummaryLinePosition = COMBAT_SUMMARY_LINE_INDEX;

		public JournalDayRecord()
		{
			records = new();
			rawRecords = new();
		}

		/// <summary>
		/// The position is clamped to Count, so position 5 with 3 records appends at index 3.
		/// </summary>
		public void InsertAtPositionOrLast(int position, string record) =>
			records.Insert(Math.Min(position, records.Count), record);

		public void Read(BinaryReader reader, int saveVer)
		{
			records = reader.ReadSimpleArray<string>(saveVer).ToList();

			// Saves before version 31 stored only the strings, so the other fields get defaults.
			if (saveVer < 31)
			{
				combatAmount = 0;

				combatSummaryLinePosition = COMBAT_SUMMARY_LINE_INDEX;

				rawRecords = new();
			}
			else
			{
				combatAmount = reader.ReadInt32();
				combatSummaryLinePosition = reader.ReadInt32();

				rawRecords = reader.ReadSerializableArray<JournalLogRecord>(saveVer).ToList();
			}
		}

		public void Write(BinaryWriter writer)
		{
			// Write always uses the version 31+ layout.
			writer.WriteSimpleArray(records.ToArray());

			writer.Write(combatAmount);
			writer.Write(combatSummaryLinePosition);
			writer.WriteSerializableArray(rawRecords.ToArray());
		}
	}

	public class JournalLogRecord : IIxnenexSerializable
	{
		public JournalLogRecord()
		{
			logEntry = "";
			entryType = JournalEntryType.Generic;
			tag = JournalEventTag.None;
		}

		public JournalLogRecord(string _logEntry, JournalEntryType _entryType, JournalEventTag _tag)
		{
			logEntry = _logEntry;
			entryType = _entryType;
			tag = _tag;
		}

		public string logEntry { get; private set; }

		public JournalEntryType entryType { get; private set; }

		public JournalEventTag tag { get; private set; }

		public void Read(BinaryReader reader, int saveVer)
		{
			logEntry = reader.ReadString();
			entryType = (JournalEntryType)reader.ReadInt16();
			tag = (JournalEventTag)reader.ReadInt16();
		}

		public void Write(BinaryWriter writer)
		{
			writer.Write(logEntry);
			// Enums are written as short to match the ReadInt16 calls in Read.
			writer.Write((short)entryType);
			writer.Write((short)tag);
		}
	}

	public List<JournalDayRecord> days;

	public const int COMBAT_SUMMARY_LINE_INDEX = 2;

	private const string DAY_SEPARATOR = "---";
	private const string DAY_END_STRING_KEY = "journal/day_ended";

	public StoryJournal()
	{
		days = new();
		// Starting a day here means every method using days.Last() has a day to work on.
		NewDayStart();
	}

	public void EndJournal() => FinishEventProcessing();

	private void NewDayStart()
	{
		days.Add(new());
		// The separator is each day's first line.
		AppendPlainTextRecord(DAY_SEPARATOR);
	}

	public void Daybreak()
	{
		// The summary and day-end line must be added before the new day starts, because they
		// target days.Last().
		FinalizeCurrentDay();
		NewDayStart();
	}

	private void FinalizeCurrentDay()
	{
		FinishEventProcessing();
		AppendPlainTextRecord(LocalizedMessage.GetEntry(DAY_END_STRING_KEY).GetLocalizedString());
	}

	private void FinishEventProcessing()
	{
		var currentDay = days.Last();
		// 0 combats gives "none", 1 to 4 gives "few", 5 or more gives "many"; for example, 3
		// yields few_combats_today.
		if (currentDay.combatAmount > 0)
		{
			if (currentDay.combatAmount < 5)
				currentDay.InsertAtPositionOrLast(currentDay.combatSummaryLinePosition,
					LocalizedMessage.GetEntry("journal/few_combats_today").GetLocalizedString());
			else
				currentDay.InsertAtPositionOrLast(currentDay.combatSummaryLinePosition,
					LocalizedMessage.GetEntry("journal/many_combats_today").GetLocalizedString());
		}
		else
		{
			currentDay.InsertAtPositionOrLast(currentDay.combatSummaryLinePosition,
				LocalizedMessage.GetEntry("journal/no_combat_today").GetLocalizedString());
		}
	}

	// Used to keep records of more interesting events separate.
	// Only adds if not in today's records.
	public void AppendPlainTextRecordUnlessTagExists(string record, JournalEventTag _tag)
	{
		// Only today's raw records are checked, so a second Food record on the same day is dropped
		// while one the next day is kept.
		foreach (var dayRecord in days.Last().rawRecords)
		{
			if (dayRecord.tag == _tag)
				return;
		}

		AppendPlainTextRecord(record);
	}

	public void AppendPlainTextRecord(string record)
	{
		// Null or empty strings are never stored.
		if (string.IsNullOrEmpty(record))
			return;

		days.Last().records.Add(record);
	}

	public void AppendRawRecord(JournalLogRecord record)
	{
		if (record == null)
			return;

		days.Last().rawRecords.Add(record);
	}

	public void AddLogRecord(JournalLogRecord rec)
	{
		if (rec == null)
			return;

		switch (rec.entryType)
		{
			case JournalEntryType.Combat:
			{
				// Ordinary combats only raise the count, which is summarized at day end; Important
				// ones are written out.
				if (rec.tag == JournalEventTag.Important)
					AppendPlainTextRecord(rec.logEntry);
				else
					IncreaseCombatEncounters();
				break;
			}
			case JournalEntryType.Generic:
			{
				if (rec.tag == JournalEventTag.Important || rec.tag == JournalEventTag.Other ||
				    rec.tag == JournalEventTag.Trinket)
				{
					AppendPlainTextRecord(rec.logEntry);
				}
				else
				{
					AppendPlainTextRecordUnlessTagExists(rec.logEntry, rec.tag);
				}

				break;
			}
			default:
			{
				AppendPlainTextRecord(rec.logEntry);
				break;
			}
		}

		// The raw record is stored even when its text was suppressed, so later tag checks see it.
		AppendRawRecord(rec);
	}

	public void IncreaseCombatEncounters()
	{
		days.Last().combatAmount++;
	}

	public void DebugPrint()
	{
		foreach (var day in days)
		{
			foreach (var record in day.records)
				Debug.Log(record);
		}
	}

	public void Write(BinaryWriter writer)
	{
		writer.WriteSerializableArray(days.ToArray());
	}

	public void Read(BinaryReader reader, int saveVer)
	{
		days = reader.ReadSerializableArray<JournalDayRecord>(saveVer).ToList();
	}

	public override string ToString()
	{
		// Every record is preceded by a newline, so a non-empty result starts with one, and a
		// journal with no records gives "".
		string all = "";
		foreach (var day in days)
		foreach (var item in day.records)
			all = $"{all}\n{item}";

		return all;
	}
}
