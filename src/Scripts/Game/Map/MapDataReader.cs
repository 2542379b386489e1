/*
 * Reads map XML into MapData or MapContent objects, builds lookups over them and checks them for
 * errors. The loaders parse text with a serializer that is built once per root type and cached.
 * Its type overrides decide which event, choice and requirement classes may appear, and it throws
 * on any XML it cannot map. At Strict validation the loaders first call RefreshIds. That call
 * gives nested events path-like ids and fills the event dictionary that GetEvent and the
 * validator's reference checks depend on. MapDataValidator then walks points, events, choices,
 * rewards, encounter groups and conversations and reports each problem to an error reporter.
 */
using System.Xml.Serialization;
using System.Xml;
using NorviVan;
using System.IO;
using static NorviVan.Expression;
using System;
using System.Collections.Generic;
using NorviVan.Conversations;
using NorviVan.Memorabilia;
using UnityEngine;

namespace NorviVan {

[System.Serializable]
public class XmlMapPathDesc
{
	/// <summary>
	/// A path between two point ids. With DefaultValue(30), XmlSerializer leaves travelTime out
	/// when writing 30, and a missing attribute keeps the initializer's 30 on read.
	/// </summary>
	[System.Xml.Serialization.XmlAttribute]
	public string from = null;
	[System.Xml.Serialization.XmlAttribute]
	public string to = null;
	[System.Xml.Serialization.XmlAttribute]
	[System.ComponentModel.DefaultValue(30)]
	public int travelTime = 30;
}

[System.Serializable]
public class MapData
{
	[System.Xml.Serialization.XmlAttribute]
	[System.ComponentModel.DefaultValue(7)]
	public int startingHour = 7;
	[System.Xml.Serialization.XmlAttribute]
	[System.ComponentModel.DefaultValue(0)]
	public int startingMinute = 0;
	/// <summary>
	/// Without XmlAttribute this field and difficultyScaling are read from child elements, not
	/// attributes.
	/// </summary>
	[System.ComponentModel.DefaultValue(-1)]
	public int startingDifficultyOverride = -1;
	[System.ComponentModel.DefaultValue(10)]
	public int difficultyScaling = 10;

	[System.ComponentModel.DefaultValue(null)]
	public string soundtrack;

	public string backgroundImage;

	[XmlArrayItem("memorabilia")]
	public string[] encounterableMemorabiliaList = new string[0];

	[XmlArrayItem("point")]
	public List<XmlMapPointDesc> points = new List<XmlMapPointDesc>();

	[XmlArrayItem("path")]
	public List<XmlMapPathDesc> paths = new List<XmlMapPathDesc>();

	public MapContent content = new MapContent();

	/// <summary>
	/// Filled on demand by PointDict. Being private, it is never written by XmlSerializer.
	/// </summary>
	[System.NonSerialized]
	Dictionary<string, XmlMapPointDesc> pointDictionary;

	[XmlIgnore]
	public Dictionary<string, XmlMapPointDesc> PointDict {
		get {
			// The cache is rebuilt only when it is missing or the number of points changed.
			// Editing a point's id in place leaves the cached keys as they were. Dictionary.Add
			// throws on a duplicate or null id.
			if (pointDictionary == null || points.Count != pointDictionary.Count) {
				pointDictionary = new Dictionary<string, XmlMapPointDesc>();
				foreach (XmlMapPointDesc p in points) {
					pointDictionary.Add(p.id, p);
				}
			}

			return pointDictionary;
		}
	}
}

[Serializable]
public class MapContent
{
	public MapEventData[] events = new MapEventData[0];

	public RewardGroup[]  rewardGroups = new RewardGroup[0];

	/// <summary>
	/// Only RefreshIds fills this, through UpdateSubEvent. Until then GetEvent and AllEvents see
	/// nothing.
	/// </summary>
	private Dictionary<string, MapEventData> eventDict = new Dictionary<string, MapEventData>();

	/// <summary>
	/// This proxy lets XmlSerializer read and write conversations.items as a conversations element
	/// holding conversation items. The getter yields null when conversations is null.
	/// </summary>
	[XmlArray("conversations"), XmlArrayItem("conversation")]
	public NorviVan.Conversations.ConversationEvent[] conversationList
	{
		get {
			return conversations?.items;
		}
		set {
			conversations.items = value;
		}
	}

	[XmlIgnore]
	public NorviVan.ObjectList<NorviVan.Conversations.ConversationEvent> conversations = new NorviVan.ObjectList<NorviVan.Conversations.ConversationEvent>();

	[XmlArrayItem("group")]
	public NorviVan.Memorabilia.MemorabiliaGroup[] memorabilia = new NorviVan.Memorabilia.MemorabiliaGroup[0];

	public MapEncounterGroup[] combatEncounters = new MapEncounterGroup[0];

	[XmlIgnore]
	public Dictionary<string, MapEventData> AllEvents => eventDict;

	/// <summary>
	/// Returns null for an empty id and for any id not registered by RefreshIds.
	/// </summary>
	public MapEventData GetEvent(string id)
	{
		if (string.IsNullOrEmpty(id)) {
			return null;
		}
		return eventDict.GetValueOrDefault(id);
	}

	/// <summary>
	/// Linear search that returns the first match. string.Equals treats two nulls as equal, so a
	/// null id matches a group whose id is null.
	/// </summary>
	public MemorabiliaGroup GetMemorabilia(string id)
	{
		foreach (MemorabiliaGroup eb in this.memorabilia) {
			if (string.Equals(eb.id, id)) {
				return eb;
			}
		}
		return null;
	}

	/// <summary>
	/// Get all ids of encounters that fit the given criteria for the current difficulty.
	/// If the table has multiple difficulty levels the one thats closest to the given difficulty wins.
	/// </summary>
	/// <param name="categories"> List of categories to include</param>
	/// <param name="difficulty"> Preferred difficulty</param>
	/// <param name="recent"> Optional queue of recently used encounters that should not be picked if possible. Will be updated with new values.</param>
	/// <returns></returns>
	public List<string> GetEncounters(string[] categories, int difficulty, Queue<string> recent = null)
	{
		List<string> result = new List<string>();
		MapEncounterGroup listCandidate = null;
		// Each matching table is compared with the latest kept table, which always has the
		// smallest distance so far. Ties are appended and a strictly closer table replaces the
		// list. For tables at difficulty 3, 5 and 5 and a request of 5: table 3 is added, the
		// first 5 clears it and is added, and the second 5 ties and is appended. For a request of
		// 4, all three tables tie at distance 1 and all are kept.
		foreach (MapEncounterGroup table in this.combatEncounters) {
			if (table.CheckCategory(categories)) {
				if (listCandidate == null) {
					result.AddRange(table.encounterRef);
					listCandidate = table;
				} else {
					int deltaA = Math.Abs(listCandidate.difficulty - difficulty);
					int deltaB = Math.Abs(table.difficulty - difficulty);
					//Prefer closer difficulty match
					if (deltaB < deltaA) {
						result.Clear();
					}
					if (deltaB <= deltaA) {
						result.AddRange(table.encounterRef);
						listCandidate = table;
					}
				}
			}
		}

		if (recent != null) {
			int countBefore = result.Count;

			// Duplicate refs from tied tables stay in the list. This filter removes every copy of
			// an entry that is in recent.
			result.RemoveAll(x => recent.Contains(x));

			//If the removal left us with just one or no options resort to recent to prevent gameplay jams
			if (result.Count <= 1 && countBefore > result.Count) {
				// The unfiltered list is recomputed, and the oldest half of recent, rounded up, is
				// dropped: 5 entries lose 3 and 1 entry loses 1. This method only removes entries
				// from recent and never adds any.
				result = GetEncounters(categories, difficulty, null);
				int keep = (recent.Count + 1) / 2;
				for (int i = 0; i < keep; i++) {
					recent.Dequeue();
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Returns the first group with an equal id, or null for an empty or unknown id.
	/// </summary>
	public RewardGroup GetPossibleRewards(string id)
	{
		if (string.IsNullOrEmpty(id)) {
			return null;
		}
		foreach (RewardGroup rg in rewardGroups) {
			if (rg.id == id) {
				return rg;
			}
		}
		return null;
	}

	public void Merge(MapContent otherContent, bool refreshIds = true)
	{
		// Every collection is combined through MergeCollection, and the label names the kind of
		// item.
		events = events.MergeCollection(otherContent.events, "map event");
		combatEncounters = combatEncounters.MergeCollection(otherContent.combatEncounters, "combat encounter group");
		rewardGroups = rewardGroups.MergeCollection(otherContent.rewardGroups, "in-game rewards");
		conversationList = conversationList.MergeCollection(otherContent.conversationList, "conversation");
		memorabilia = memorabilia.MergeCollection(otherContent.memorabilia, "in-game memorabilia");

		// RefreshIds rebuilds eventDict so merged events can be found. Passing false skips this,
		// and the dictionary then keeps its old contents until a later RefreshIds.
		if (refreshIds) {
			RefreshIds();
		}
	}


	void UpdateSubEvent(MapEventData parent, MapEventData subEvent, string defaultId, string rootId)
	{
		if (subEvent == null) {
			return;
		}

		string id = subEvent.id;

		// Ids resolve as follows, with parent "camp", root "forest" and default "c2". An empty id
		// becomes "camp.c2". An id of "/ambush" becomes "forest.ambush". An id of ".x" becomes
		// "camp.x". Any other id is kept, so a second RefreshIds leaves the generated ids
		// unchanged.
		if (string.IsNullOrEmpty(id)) {
			id = parent.id + "." + defaultId;
		} else if (id.StartsWith("/")) {
			id = rootId + '.' + id.Substring(1);
		} else if (id.StartsWith(".")) {
			id = parent.id + id;
		}

		subEvent.id = id;
		// On a conflict the event keeps its rewritten id, but it is not registered and its own
		// nested events get no ids.
		if (!eventDict.TryAdd(id, subEvent)) {
			Debug.LogError("Conflicting event id '" + id + "'");
			return;
		}
		UpdateNestedEventIds(subEvent, rootId);
	}

	void UpdateNestedEventIds(MapEventData ev, string rootId)
	{
		var nested = ev.GetNestedEvents();

		if (nested != null) {
			// Nested events get default ids from their position: "0", "1" and so on.
			int i = 0;
			foreach (var sub in nested) {
				UpdateSubEvent(ev, sub, i.ToString(), rootId);
				i++;
			}
		}

		int ci = 0;
		if (ev.choices != null) {
			foreach (MapEventChoice choice in ev.choices) {
				// Both branches of a stat check share the choice counter. If the second choice is
				// a stat check, its outcomes get "pass2" and "fail2", while a plain choice there
				// gets "c2". A null success or failure is ignored by UpdateSubEvent.
				if (choice is MapStatCheckBranch branch) {
					UpdateSubEvent(ev, branch?.success?.action, $"pass{ci+1}", rootId);
					UpdateSubEvent(ev, branch?.failure?.action, $"fail{ci+1}", rootId);
				} else {
					UpdateSubEvent(ev, choice.action, $"c{ci+1}", rootId);
				}
				ci++;
			}
		}
	}

	public void RefreshIds()
	{
		eventDict.Clear();

		// All top-level ids are registered before any nested id is made. If a generated id
		// collides with a top-level one, the error is logged for the nested event and the
		// top-level event stays. Events with an empty id are skipped, and so are their nested
		// events.
		foreach(var ev in events) {
			if (!string.IsNullOrEmpty(ev.id) && !eventDict.TryAdd(ev.id, ev)) {
				Debug.LogError("Conflicting event ids " + ev.id);
			}
		}

		foreach (var ev in events) {
			if (!string.IsNullOrEmpty(ev.id)) {
				UpdateNestedEventIds(ev, ev.id);
			}
		}
	}

}

public class MapDataReader
{

	static XmlSerializer serializer;
	static XmlSerializer mapContentSerializer;

	/// <summary>
	/// These type lists tell the serializer which concrete classes it may create for combat
	/// encounter groups, event arrays, choice elements, action fields, sequence steps and
	/// requirement lists. Conversations accept only flag and expression requirements. Participants
	/// and lines also accept trait, id and group requirements.
	/// </summary>
	public static XmlAttributeOverrides CreateOverrides()
	{
		XmlAttributeOverrides mapOverrides = new XmlAttributeOverrides();

		var content_type = new[]{typeof(MapContent)};
		var encounter_types = new[]{typeof(MapEncounterGroup)};

		XmlUtil.AddArrayOverrides(mapOverrides, encounter_types, content_type, "CombatEncounters");

		var event_types = new[]{typeof(MapEventData), typeof(MapCombatEvent), typeof(MapRefEvent), typeof(MapStopEvent), typeof(ChangePartyHealth), typeof(GetTeamMember), typeof(ResourceAcquisition), typeof(MapShelter), typeof(RandomizedMapEvent), typeof(MapRandomizedRewardAcquisition), typeof(LoadNextMap), typeof(MapCustomWindow), typeof(EventSequence), typeof(KillPartyMemberEvent), typeof(HiddenEffects) };
		XmlUtil.AddArrayOverrides(mapOverrides, event_types, content_type, "events");

		var choice_types = new List<XmlUtil.XmlArrayItemOverride>() {
				new XmlUtil.XmlArrayItemOverride("choice", typeof(MapEventChoice)),
				new XmlUtil.XmlArrayItemOverride("IndividualStatCheck", typeof(IndividualStatCheck)),
				new XmlUtil.XmlArrayItemOverride("GroupStatCheck", typeof(GroupStatCheck))
		};

		XmlUtil.AddArrayOverrides(mapOverrides, choice_types, new []{typeof(MapEventData)}, "choices");

		XmlUtil.AddFieldElementOverides(mapOverrides, event_types, new[]{typeof(MapEventChoice), typeof(MapEventField)}, "action");

		XmlUtil.AddFlatArrayOverrides(mapOverrides, event_types, new[]{typeof(EventSequence)}, "steps");

		Type[] conversation_req_types = new Type[] { typeof(RequireFlag), typeof(RequireExpr) };
		Type[] object_req_types = new Type[] { typeof(RequireFlag), typeof(RequireExpr), typeof(RequireTrait), typeof(RequireId), typeof(RequireGroup) };

		XmlUtil.AddFlatArrayOverrides(mapOverrides, conversation_req_types, new System.Type[] { typeof(ConversationEvent) }, "requirements");
		XmlUtil.AddFlatArrayOverrides(mapOverrides, object_req_types, new System.Type[] { typeof(ParticipantConfig), typeof(ConversationLine) }, "requirements");

		return mapOverrides;
	}

	private static XmlSerializer MakeMapSerializer(Type rootType)
	{
		Type[] extraTypes = new Type[]{};

		XmlAttributeOverrides mapOverrides = CreateOverrides();
		XmlSerializer s = new XmlSerializer(rootType, mapOverrides, extraTypes, null, null);

		// Every unknown attribute, element or node aborts deserialization. XmlSerializer passes
		// such failures out of Deserialize as InvalidOperationException, which is the type the
		// loaders catch.
		s.UnknownAttribute += delegate(object o, XmlAttributeEventArgs args) {
				throw new InvalidDataException($"Unknown attribute {args.Attr.Name} at {args.LineNumber}:{args.LinePosition}");
			};
		s.UnknownElement += delegate(object o, XmlElementEventArgs args) {
				throw new InvalidDataException($"Unknown element {args.Element.Name} at {args.LineNumber}:{args.LinePosition}");
			};
		s.UnknownNode += delegate(object o, XmlNodeEventArgs args) {
				throw new InvalidDataException($"Unknown node {args.Name} at {args.LineNumber}:{args.LinePosition}");
			};
		return s;
	}

	public static XmlSerializer Serializer
	{
		get {
			// A serializer built with XmlAttributeOverrides is not cached by the framework and
			// produces new generated code each time, so it is built once per root type here.
			if (serializer == null) {
				serializer = MakeMapSerializer(typeof(MapData));
			}
			return serializer;
		}
	}

	public static XmlSerializer MapContentSerializer
	{
		get {
			if (mapContentSerializer == null) {
				mapContentSerializer = MakeMapSerializer(typeof(MapContent));
			}
			return mapContentSerializer;
		}
	}

	public static MapData LoadData(string data)
	{
		return LoadData(new StringReader(data), ContentValidator.ValidationAmount.Partial);
	}

	/// <summary>
	/// The returned bool from Validate is not checked. Errors go to the reporter, and the parsed
	/// data is returned anyway.
	/// </summary>
	public static MapData LoadData(TextReader textReader, ContentValidator.ValidationAmount validate = ContentValidator.ValidationAmount.Partial)
	{
		XmlReader reader = XmlReader.Create(textReader, XmlUtil.SafeXmlSetings());
		MapData result = null;
		try {
			result = (MapData)Serializer.Deserialize(reader);
			if (validate != ContentValidator.ValidationAmount.None) {
				// RefreshIds has to run before Validate so that the Strict checks on event
				// references find their targets. Below Strict, eventDict stays empty.
				if (validate >= ContentValidator.ValidationAmount.Strict)
					result.content?.RefreshIds();
				Validate(result, validate);
			}
		}catch (InvalidOperationException ex) {
			Debug.LogWarning(string.Format("Map data parsing failed {0}", ex));
			throw ex;
		}
		return result;
	}

	public static MapContent LoadMapContent(TextReader textReader, ContentValidator.ValidationAmount validate = ContentValidator.ValidationAmount.Partial)
	{
		XmlReader reader = XmlReader.Create(textReader, XmlUtil.SafeXmlSetings());
		MapContent result = null;
		try {
			result = (MapContent)MapContentSerializer.Deserialize(reader);
			if (validate != ContentValidator.ValidationAmount.None) {
				if (validate >= ContentValidator.ValidationAmount.Strict)
					result.RefreshIds();
				Validate(result, validate);
			}
		}catch (InvalidOperationException ex) {
			Debug.LogWarning(string.Format("Map data parsing failed {0}", ex));
			throw ex;
		}
		return result;
	}

	/// <summary>
	/// With no reporter given, errors go to a LoggingErrorReporter. The result is true when the
	/// validator recorded no errors.
	/// </summary>
	public static bool Validate(MapData data, ContentValidator.ValidationAmount level, IErrorReporter reporter = null)
	{
		if (reporter == null) {
			reporter = new LoggingErrorReporter();
		}
		var validator = new MapDataValidator(data, null, level, reporter);
		return validator.Validate();
	}

	public static bool Validate(MapContent content, ContentValidator.ValidationAmount level, IErrorReporter reporter = null)
	{
		if (reporter == null) {
			reporter = new LoggingErrorReporter();
		}
		var validator = new MapDataValidator(null, content, level, reporter);
		return validator.Validate();
	}
}

public class MapDataValidator : ContentValidator
{
	//either this or content
	MapData data;

	//either this or data
	MapContent content;

	/// <summary>
	/// When only data is given, its content is validated as well.
	/// </summary>
	public MapDataValidator(MapData data, MapContent content, ValidationAmount level, IErrorReporter errorReporter, IResourceSource resourceSource = null) : base(level, errorReporter, resourceSource)
	{
		this.data = data;
		this.content = content;
		if (content == null && data != null) {
			this.content = data.content;
		}
	}

	public bool Validate()
	{
		if (level == ValidationAmount.None) {
			//Validation was disabled
			return true;
		}

		if (data != null) {
			ValidateMapData();
		}
		if (content != null) {
			ValidateContent();
		}

		return result.Good();
	}

	void ValidateMapData()
	{
		// An empty id is still added to the set, so a second point without an id also reports a
		// duplicate.
		HashSet<string> pointIds = new HashSet<string>();

		foreach (var point in data.points) {

			if (string.IsNullOrEmpty(point.id)) {
				result.Error("Map point without id");
			}
			if (pointIds.Contains(point.id)) {
				result.Error("Duplicate point id " + point.id);
			}
			pointIds.Add(point.id);

			// At Strict, a point must name an event that resolves through GetEvent, or it must
			// carry tags, or it must be marked empty. An empty point may not name an event.
			if (level >= ValidationAmount.Strict) {
				if (!string.IsNullOrEmpty(point.eventId)) {
					if (data.content.GetEvent(point.eventId) == null) {
						result.Error("Event '"+point.eventId+"' not found");
					}
				} else if (!point.empty && point.possibleTags == null) {
					result.Error("Point '"+point.id+"' has no event or tags specified");
				}
				if (point.empty && !string.IsNullOrEmpty(point.eventId)) {
					result.Error("Event '"+point.eventId+"' empty but has eventId specified");
				}
			}
		}
	}
	/// <summary>
	/// True if at least one encounter group accepts the categories, the same test GetEncounters
	/// uses to select tables.
	/// </summary>
	bool HasEncounterCandidates(MapContent content, string[] categories) {
		foreach (MapEncounterGroup table in content.combatEncounters) {
			if (table.CheckCategory(categories)) {
				return true;
			}
		}
		return false;
	}

	void ValidateEventChoice(MapEventChoice choice, MapEventData contextEv)
	{
		if (choice.action != null) {
			ValidateEvent(choice.action);
		}
		ValidateExprBasic(choice.condition, contextEv);

		// Stat checks also validate their required and optimal amount expressions and the stat id
		// against the default stats. They then validate the events of both outcomes.
		if (choice is MapStatCheckBranch branch) {
			var check = branch.statCheck;

			if (check != null) {
				ValidateExprBasic(check.requiredAmount, contextEv);
				ValidateExprBasic(check.optimalAmount, contextEv);
				if(!string.IsNullOrEmpty(check.statId) && !BaseStats.DEFAULT_STATS.HasStat(check.statId)) {
					result.Error("Unknown stat '" + check.statId + "'", contextEv);
				}
			}

			ValidateEvent(branch.failure?.action);
			ValidateEvent(branch.success?.action);
		}
	}

	void ValidateEvent(MapEventData mapEvent)
	{
		if (mapEvent == null) {
			return;
		}

		if (mapEvent is MapCombatEvent combat) {
			if (level >= ValidationAmount.Strict && !HasEncounterCandidates(content, combat.Categories)) {
				result.Error("Encounter group '"+String.Join(',',combat.Categories)+ "' referred by '"+mapEvent.id+"' not found", mapEvent);
			}
		}

		// Only top-level events are checked for ids at every level. At Partial, nested events
		// loaded without ids pass, since the loaders generate ids only at Strict.
		if (level >= ValidationAmount.Strict && string.IsNullOrEmpty(mapEvent.id)) {
			result.Error("Missing event id ", mapEvent);
		}
		ValidateExprBasic(mapEvent.condition, mapEvent);
		ValidateExprBasic(mapEvent.important, mapEvent);
		ValidateLocalizedMessage(mapEvent.shortDescription, mapEvent);
		ValidateLocalizedMessage(mapEvent.longDescription, mapEvent);

		if (mapEvent.choices != null) {
			foreach (MapEventChoice choice in mapEvent.choices) {
				ValidateEventChoice(choice, mapEvent);
			}
		}

		if (mapEvent is EventSequence seq) {
			foreach (var step in seq.steps) {
				ValidateEvent(step);
			}
		} else if (mapEvent is RandomizedMapEvent randEvent) {
			foreach (var outcome in randEvent.outcomes) {
				ValidateEventChoice(outcome, randEvent);
			}
		} else if (mapEvent is MapRefEvent refEvent) {
			if (level >= ValidationAmount.Partial && string.IsNullOrEmpty(refEvent.refID)) {
				result.Error("Missing event reference ", mapEvent);
			}
			// GetEvent returns null for an empty id, so at Strict a missing refID reports two
			// errors: the missing reference and the unrecognized event.
			if (level >= ValidationAmount.Strict && content.GetEvent(refEvent.refID) == null) {
				result.Error("Unrecognized event '"+refEvent.refID+"'", mapEvent);
			}
		} else if (mapEvent is MapStopEvent stopEvent) {
			if (level >= ValidationAmount.Partial && string.IsNullOrEmpty(stopEvent.refID)) {
				result.Error("Missing event reference ", mapEvent);
			}
			if (level >= ValidationAmount.Strict && content.GetEvent(stopEvent.refID) == null) {
				result.Error("Unrecognized event '"+stopEvent.refID+"'", mapEvent);
			}
		}
	}

	/// <summary>
	/// Only expression requirements have anything to check. Flag, trait, id and group requirements
	/// pass unchanged.
	/// </summary>
	void ValidateConversationRequirements(List<ConversationRequirement> requirements, ConversationEvent context) {
		if (requirements == null) {
			return;
		}
		foreach (ConversationRequirement req in requirements) {
			if (req is RequireExpr exp) {
				ValidateExprBasic(exp.v, context);
			}
		}
	}

	/// <summary>
	/// A response is checked as a line, and then each of its follow-up lines is checked. Through
	/// ConversationLine this recurses into nested branches.
	/// </summary>
	void ValidateConversationRespone(ConversationResponse resp, ConversationEvent context)
	{
		ValidateConversationLine(resp, context);

		if (resp.followup != null) {
			foreach (var line in resp.followup) {
				ValidateConversationLine(line, context);
			}
		}
	}

	void ValidateConversationLine(ConversationLine line, ConversationEvent context)
	{
		ValidateConversationRequirements(line.requirements, context);

		if (line is ConversationBranch branch) {
			foreach (var resp in branch.options) {
				ValidateConversationRespone(resp, context);
			}
		}
	}

	void ValidateConversation(ConversationEvent conv)
	{
		if (string.IsNullOrEmpty(conv.id)) {
			result.Error("Conversation without id", conv);
		}

		ValidateConversationRequirements(conv.requirements, conv);
		foreach (var part in conv.particpants) {
			ValidateConversationRequirements(part.requirements, conv);
		}

		foreach (var line in conv.lines) {
			ValidateConversationLine(line, conv);
		}
	}

	/// <summary>
	/// Top-level events need an id at every level, unlike nested events.
	/// </summary>
	void ValidateContent()
	{
		if (content.events != null) {
			foreach (MapEventData mapEvent in content.events) {
				if (string.IsNullOrEmpty(mapEvent.id)) {
					result.Error("Map event without id", mapEvent);
				}
				ValidateEvent(mapEvent);
			}
		}
		if (content.rewardGroups != null) {
			foreach (RewardGroup group in content.rewardGroups) {
				foreach (Reward r in group.rewards) {
					// This condition flags a reward that has no positive score, no max amount and
					// a probability of 100 or more. For example, a score of 0 with a max amount of
					// 0 and a probability of 100 is an error, while raising any one of those
					// values clears it.
					if (r.score <= 0 && r.maxAmount == 0 && r.probability >= 100) {
						result.Error("Reward group '"+group.id+"' is missing proper reward score definition for "+r.resource, group);
					}
				}
			}
		}
		if (content.combatEncounters != null) {
			foreach (MapEncounterGroup group in content.combatEncounters) {
				if (string.IsNullOrEmpty(group.id)) {
					result.Error("Combat Encounter without id", group);
				}
			}
		}

		if (content.conversations != null) {
			foreach (var conv in content.conversations.data) {
				ValidateConversation(conv);
			}
		}
	}

	/// <summary>
	/// Expressions are checked outside combat, and the variable "runtime" is treated as a
	/// SessionRuntime object.
	/// </summary>
	protected override ExprValidContext DefaultExprValidContext()
	{
		return new ExprValidContext() {combat = false, varOverrides = {
					["runtime"] = new ExprValueState(){category=NorviVan.Expression.Value.Type.Object, type=typeof(SessionRuntime)}
				}
		};
	}
}

}
