/*
 * Builds a MapState from map layout data. Generate collects points by group name and shuffles each
 * group, so that points can trade content definitions, then creates one node per point. A
 * definition with an eventId is copied by FillFixedNode; otherwise PrefillPoolNode only guesses a
 * waypoint type from matching events. FillPoolNode picks the concrete event for a pooled node.
 * Through PrepareNodeCandidates, it sorts matching events into important, recently used and fresh
 * lists using repetition rules, tag matching and condition expressions evaluated in the session's
 * expression context.
 */
using NorviVan.MapGraph;
using System;
using System.Collections.Generic;
using System.Linq;
using NorviVan;
using DG.Tweening;
using UnityEngine;
using NodeEvents = System.Collections.Generic.List<NorviVan.MapEventData>;

public class MapGenerator
{
	public MapGenerator()
	{
		
	}

	/// <summary>
	/// Copies the content definition's event and type. A known event whose type is not NONE
	/// overrides that type; an unknown eventId keeps the definition's type.
	/// </summary>
	public void FillFixedNode(XmlMapPointDesc baseNode, XmlMapPointDesc contentNode, MapState.Node filledNode, GameSession session, MapContent availableContent)
	{
		filledNode.eventId = contentNode.eventId;
		filledNode.waypointType = contentNode.waypointType;
		
		var eventData = availableContent.GetEvent(contentNode.eventId);
		if (eventData != null) {
			if (eventData.waypointType != WaypointType.NONE) {
				filledNode.waypointType = eventData.waypointType;
			}
		}
	}
	
	/// <summary>
	/// Events without tags, and substep events, never qualify. The type check is skipped only when
	/// ignoreType is set and the point lists tags. That check rejects an event whose non-NONE type
	/// differs from a node type that is neither NONE nor UnknownNone. After it, sharing any tag
	/// with possibleTags is enough, and a point with no possibleTags accepts nothing.
	/// </summary>
	static bool IsNodeEventCandidate(XmlMapPointDesc baseNode, MapEventData eventData, MapState.Node generatedNode, bool ignoreType)
	{
		if (eventData.tags == null || eventData.substep) {
			return false;
		}
		if (!ignoreType || baseNode.possibleTags == null || baseNode.possibleTags.Length == 0)
		{
			// Check if waypointType is matching
			if (generatedNode.waypointType != WaypointType.NONE && generatedNode.waypointType != WaypointType.UnknownNone)
			{
				if (eventData.waypointType != WaypointType.NONE && generatedNode.waypointType != eventData.waypointType)
				{
					return false;
				}
			}
		}
		
		if (baseNode.possibleTags == null)
			return false;

		foreach (var tag in eventData.tags) {
			if (baseNode.possibleTags.Contains(tag))
				return true;
		}
		
		return false;
	}

	/// <summary>
	/// VisitOnce checks the session-wide visited list, while MapVisitOnce checks only the current
	/// map's list. NoDirectUsage, and any value not listed, return false.
	/// </summary>
	public static bool CheckVisitRepetition(NorviVan.MapEventData nodeEvent, NorviVan.GameSession session)
	{
		switch (nodeEvent.repeat)
		{
			case MapEventData.Repetition.VisitOnce:
				return !session.visitedEvents.Contains(nodeEvent.id);
			case MapEventData.Repetition.MapVisitOnce:
				return !session.mapState.visitedEvents.Contains(nodeEvent.id);
			case MapEventData.Repetition.Free:
				return true;
			case MapEventData.Repetition.NoDirectUsage:
				return false;
		}
		return false;
	}
	
	/// <summary>
	/// Appends to three lists the caller owns, without clearing them. An event that passes the
	/// repetition, tag and condition checks goes to usedEvents if its id is among the last 100
	/// recent events, else to availableEventPool. If its important expression is true, it is also
	/// added to interestingEvents, so one event can sit in two lists.
	/// </summary>
	public static void PrepareNodeCandidates(XmlMapPointDesc baseNode, MapState.Node filledNode, GameSession session, MapContent availableContent, 
		bool ignoreNodeType, NodeEvents availableEventPool, NodeEvents interestingEvents, NodeEvents usedEvents)
	{
		Expression.EvalContext context = SessionRuntime.instance.ExpressionContext;
		bool unsafeExpr = false;
		// Taken once, so every Contains check below runs against the same 100-entry snapshot.
		var recentEvents = session.recentEvents.TakeLast(100).ToList();
		foreach (var nodeEvent in availableContent.events) {
			if (
				CheckVisitRepetition(nodeEvent, session) &&
				IsNodeEventCandidate(baseNode, nodeEvent, filledNode, ignoreNodeType)) {
				
				if (nodeEvent.condition == null ||
					nodeEvent.condition.EvalBool(context, false, unsafeExpr)) {
					
					if (nodeEvent.important != null && nodeEvent.important.EvalBool(context, false, unsafeExpr)) {
						interestingEvents.Add(nodeEvent);
					}
					
					if (recentEvents.Contains(nodeEvent.id)) {
						usedEvents.Add(nodeEvent);
					}
					else {
						availableEventPool.Add(nodeEvent);
					}
				}
			}
		}
	}
	
	public static void FillPoolNode(XmlMapPointDesc baseNode, MapState.Node filledNode, GameSession session, MapContent availableContent)
	{
		// We have to check the content
		var availableEventPool = new NodeEvents();
		var interestingEvents = new NodeEvents();
		var usedEvents = new NodeEvents();
			
		PrepareNodeCandidates(baseNode, filledNode, session, availableContent, false, availableEventPool, interestingEvents, usedEvents);
		
		// Retry with waypoint type ignored, but only when the strict pass found nothing. The lists
		// are still empty at this point, so no event is added twice.
		if (availableEventPool.Count + interestingEvents.Count + usedEvents.Count <= 0) {
			// These guys didn't fit our node so we'll just do our best (hopefully prefilled the definition already)
			PrepareNodeCandidates(baseNode, filledNode, session, availableContent, true, availableEventPool, interestingEvents, usedEvents);
		}
		
		MapEventData selectedEvent = null;
		UnityRandomGenerator randomizer = new UnityRandomGenerator();
		// When important events exist, one of them is chosen 45% of the time. Otherwise a fresh
		// event is drawn, falling back to recently used events when no fresh one exists.
		if (interestingEvents.Count > 0 && randomizer.ChancePercent(45)) {
			selectedEvent = randomizer.RandomElement(interestingEvents);
		}
		else {
			if (availableEventPool.Count == 0) {
				availableEventPool = usedEvents;
			}
			selectedEvent = randomizer.RandomElement(availableEventPool);
		}
		
		// Nothing was picked, so the node is given no waypoint.
		if (selectedEvent == null) {
			// No events available
			filledNode.waypointType = WaypointType.NONE;
			return;
		}

		if (selectedEvent != null) {
			filledNode.eventId = selectedEvent.id;
			// Type precedence: the event's own type, then the point's base type, and Unknown when
			// both are NONE.
			filledNode.waypointType = WaypointType.Unknown;
			
			if (selectedEvent.waypointType != WaypointType.NONE) {
				// Event wants to set specific waypoint type - so it overrides any tag
				filledNode.waypointType = selectedEvent.waypointType;
			}
			else if (baseNode.waypointType != WaypointType.NONE) {
				filledNode.waypointType = baseNode.waypointType;
			}
		}
	}
	
	/// <summary>
	/// Guesses a waypoint type for a pooled node without choosing its event. It starts at a random
	/// candidate and wraps around, scanning at most 50 candidates and skipping Unknown and NONE. It
	/// tallies the first two distinct types it meets; any third type is ignored.
	/// </summary>
	public void PrefillPoolNode(XmlMapPointDesc baseNode, XmlMapPointDesc contentNode, MapState.Node filledNode, GameSession session, MapContent availableContent)
	{
		var types = availableContent.events.AsEnumerable().Where(x => IsNodeEventCandidate(contentNode, x, filledNode, false)).ToList();
		if (types.Count == 0) {
			Debug.LogWarning("Could not find any events that can be used to fill the point " + baseNode.id + "->" + contentNode.id);
			return;
		}

		// Start index in [0, Count). The same candidate also supplies the node's
		// iconVariantOverride.
		int randomSeed = UnityEngine.Random.Range(0, types.Count);
		filledNode.waypointType = WaypointType.Unknown;
		
		WaypointType primarySuggestion = WaypointType.NONE;
		WaypointType secondarySuggestion = WaypointType.NONE;
		
		int primaryCount = 0;
		int secondaryCount = 0;
		for (int i = 0; i < types.Count && i < 50; i++)
		{
			// Wrap-around: with 5 candidates and randomSeed 3, the indices visited are 3, 4, 0, 1,
			// 2.
			int index = randomSeed + i;
			if (index >= types.Count) {
				index -= types.Count;
			}
			var t = types[index];
			WaypointType suggestion = t.waypointType;
			switch (suggestion)
			{
				case WaypointType.Unknown:
				case WaypointType.NONE:
					continue;
			}
			if (suggestion == primarySuggestion || primarySuggestion == WaypointType.NONE) {
				primarySuggestion = suggestion;
				primaryCount++;
			}
			else if (suggestion == secondarySuggestion || secondarySuggestion == WaypointType.NONE) {
				secondarySuggestion = suggestion;
				secondaryCount++;
			}
		}
		
			
		// A type is applied only when at least min(4, Count) scanned candidates share it. With 10
		// candidates, 4 of type A and 3 of type B gives A, while 3 and 3 leaves the node Unknown.
		// With 2 candidates, both must agree.
		int checkCount = Mathf.Min(4, types.Count);
		if (primaryCount >= checkCount) {
			filledNode.waypointType = primarySuggestion;
		}
		else if (secondaryCount >=  checkCount) {
			filledNode.waypointType = secondarySuggestion;
		}
		
		filledNode.iconVariantOverride = types[randomSeed].iconVariantOverride;
	}
	
	public MapState Generate(MapData mapData, MapContent mapContent, GameSession session)
	{
		var mapState = new MapState();
		
		// construct content shuffling groups
		// the same group must produce the same shuffling result
		var groupSizes = new Dictionary<string, List<XmlMapPointDesc>>();
		var shuffleMap = new Dictionary<XmlMapPointDesc, XmlMapPointDesc>();
		// Only points with a non-empty group are shuffled; ungrouped points keep their own
		// definitions.
		foreach (var point in mapData.points) {
			var group = point.group;
			if (!string.IsNullOrEmpty(group)) {
				var groupList = groupSizes.GetValueOrDefault(group, null);
				if (groupList == null) {
					groupList = new List<XmlMapPointDesc>();
					groupSizes.Add(group, groupList);
				}
				groupList.Add(point);
			}
		}
		// Each group member is mapped to one element of a shuffled copy of the group. Content
		// therefore moves between points, but each definition is still used once per group.
		foreach (var (group, groupPoints) in groupSizes)
		{
			// shuffle the group
			var shuffled = new List<XmlMapPointDesc>(groupPoints);
			Util.ShuffleList(ref shuffled);
			for (int i = 0; i < groupPoints.Count; i++)
			{
				shuffleMap[groupPoints[i]] = shuffled[i];
			}
		}
		
		foreach (var point in mapData.points)
		{
			// the node's content (event) definition is the thing that the shuffling selects
			// anyway, whether there is some shuffle or not, node may have some content already set
			var contentSource = shuffleMap.GetValueOrDefault(point, point);
			var node = MapState.Node.GenerateNodeFromPoint(point);
			// Records which point's definition supplied this node's content.
			node.contentNode = contentSource.id;
			
			// Empty content leaves the node with no waypoint. An eventId means fixed content;
			// anything else gets a pool prefill.
			if (!contentSource.empty) {
				if (!string.IsNullOrEmpty(contentSource.eventId)) {
					FillFixedNode(point, contentSource, node, session, mapContent);
				}
				else {
					PrefillPoolNode(point, contentSource, node, session, mapContent);
				}
			}
			else {
				node.waypointType = WaypointType.NONE;
			}
			
			// Dictionary.Add throws if two points share an id.
			mapState.nodes.Add(point.id, node);
		}
		
		return mapState;
	}
	
}
