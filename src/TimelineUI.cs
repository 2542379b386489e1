/*
 * Draws the combat timeline as a horizontal bar of markers. While a combat runner is set, each
 * Update runs UpdateFromCombat, which works in four steps. CreateFromRunner rebuilds a sorted list
 * of Marker structs from the current turn, the scheduled timeline entries, status effect visuals
 * and an optional ability preview. CalculateX gives each marker an x offset, ShowEvents matches
 * the markers to pooled TimelineMarker objects, and UpdateTickMarkers places the major tick lines
 * between them. Combat and scene event handlers only change hover or preview state or set a dirty
 * flag, so status effect markers are rebuilt only when that flag is set.
 */
using NorviVan.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using static NorviVan.Expression;
using NaughtyAttributes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
	public class TimelineUI : MonoBehaviour
	{
		/// <summary>
		/// Pairs a marker prefab with optional background sprites; MakeMarkerWithVariants picks one
		/// sprite at random when the array is non-empty.
		/// </summary>
		[Serializable]
		public class MarkerGroup
		{
			public TimelineMarker prefab;
			public Sprite[] backgroundVariants;
		}

		/// <summary>
		/// Order matters: code compares these with &gt;= and &gt; 0, so None &lt; Intent &lt;
		/// Ability.
		/// </summary>
		public enum AbilityShowAmount
		{
			None,
			Intent,
			Ability
		}

		/// <summary>
		/// GetIntentCategory and GetIntentIcon match entries by ability type, and the first entry
		/// is the fallback, so the array must not be empty.
		/// </summary>
		[Serializable]
		public class IntentCategory
		{
			public CombatAbility.Type type;
			public Sprite icon;
			public string tooltip;
		}

		/// <summary>
		/// Only Turn and OtherData markers are pulled back inside the bar by CalculateX;
		/// SmallMarker comes from status effect visuals.
		/// </summary>
		internal enum TimelineMarkerType
		{
			Turn,
			OtherData,
			SmallMarker,
		}

		/// <summary>
		/// A value type: code reads it from a list, changes the copy and writes it back (events[i]
		/// = m), or the change is lost.
		/// </summary>
		internal struct Marker
		{
			public TimelineMarkerType type;
			public int tick;
			/// <summary>
			/// Creation order within one CreateFromRunner pass, used to break ties when sorting;
			/// cached status effect markers keep the values from the pass that built them.
			/// </summary>
			public int stable;
			public object data;
			/// <summary>
			/// Together with data, identifies which pooled UI object an event reuses across frames;
			/// status effect markers set it, others leave it 0.
			/// </summary>
			public long index;

			public CombatUnit unit;
			public AbilityInvocation call;

			/// <summary>
			/// Pixel offset from the bar's left edge, written by CalculateX.
			/// </summary>
			public float prefferedPos;
			public bool preview;

			/// <summary>
			/// side is where the marker is drawn; sideBlock is a bit mask (bit j = 1 &lt;&lt; j) of
			/// the side slots it takes part in for spacing, and None opts out of spacing entirely.
			/// </summary>
			public TimelineMarker.Side side;
			public TimelineMarker.Side sideBlock;

			public StatusEffectTimelineVisuals effectVisualConfig;
		}

		/// <summary>
		/// Pixels per tick for gaps up to maxSpaceTicks ticks.
		/// </summary>
		public float prefferredTickspacing = 5;
		/// <summary>
		/// Minimum pixel gap to the previous marker sharing a sideBlock bit.
		/// </summary>
		public float minSpacing = 10;
		/// <summary>
		/// Minimum pixel gap to the previous marker of a different unit on any tracked slot; also
		/// the step between markers pushed past the bar width.
		/// </summary>
		public float minSpacingOppositeSides = 2;
		/// <summary>
		/// Gaps longer than this many ticks grow only logarithmically.
		/// </summary>
		public float maxSpaceTicks = 20;
		public float minSpeed = 16;
		public float moveT = 1.0f;
		/// <summary>
		/// Tick interval between major tick lines; used as a modulo divisor, so it must not be
		/// zero.
		/// </summary>
		public int majorTickMarkers = 10;
		public MarkerGroup topMarkerConfig;
		public MarkerGroup bottomMarkerConfig;
		/// <summary>
		/// Repeating status effect markers are generated no further than this many ticks past the
		/// current tick.
		/// </summary>
		const int SMALL_MARKER_RANGE = 150;
		public GameObject smallMarkerPrefab;
		public bool showTime = true;

		/// <summary>
		/// Used instead of the plain configs when showTime is true (see GetTurnMarker).
		/// </summary>
		public MarkerGroup topMarkerConfigT;
		public MarkerGroup bottomMarkerConfigT;
		/// <summary>
		/// When set, the fraction of the current tick that has elapsed shifts the first gap and the
		/// tick lines so the bar slides smoothly between ticks.
		/// </summary>
		public bool partialTickProgress = true;


		public AbilityShowAmount playerShowIntent;
		public AbilityShowAmount enemyShowIntent;
		public IntentCategory[] intentVisuals;
		/// <summary>
		/// Puts ability (coroutine) markers on the side opposite their unit's turn markers; it also
		/// stops turn markers from being merged into ability markers.
		/// </summary>
		public bool abilityOnOppositeSide;

		/// <summary>
		/// An ability whose showIconType is Preferred always shows its icon; otherwise enemies use
		/// enemyShowIntent, and everyone else, including a null unit, uses playerShowIntent.
		/// </summary>
		private AbilityShowAmount IntentAmount(CombatUnit unit, AbilityInvocation call)
		{
			if (call?.ability?.showIconType == CombatAbility.ShowIconType.Preferred)
			{
				return AbilityShowAmount.Ability;
			}
			if (unit?.side == combat.ENEMY_SIDE)
			{
				return enemyShowIntent;
			}
			return playerShowIntent;
		}

		/// <summary>
		/// Backing field of combat; assigning it directly skips event registration, which only the
		/// property setter does.
		/// </summary>
		public CombatRunner _combat;

		/// <summary>
		/// Fraction 0..1 of the current tick that has elapsed, overwritten every frame by
		/// UpdateFromCombat.
		/// </summary>
		public float tickProgress;
		public GameObject tickPrefab;

		public bool unitsOnTopAndBottom;

		public RectTransform bar;

		/// <summary>
		/// Preview state: OnAbilityPreview sets all four fields, and CreateFromRunner reads them on
		/// the next frame.
		/// </summary>
		CombatUnit previewCombatUnit;
		CombatAbility previewAbility;
		AbilityInvocation previewInvocation;
		AbilityPreview previewEvent;

		CombatUnit hoverUnit;

		StatusEffect hoverEffect;
		ArtifactDisplayState hoverArtifact;

		/// <summary>
		/// When true, ShowEvents reuses no existing UI object, so every marker is rebuilt and every
		/// old one is freed; the flag is reset at the end of ShowEvents.
		/// </summary>
		bool recreateMarkers;

		[HideInInspector]
		List<RectTransform> tickMarkers = new List<RectTransform>();

		/// <summary>
		/// Starts true so the first frame builds status effect markers; set again by hover, tick
		/// and status change events.
		/// </summary>
		bool needToRefershStatusMarkers = true;
		List<Marker> lineEvents = new List<Marker>();

		/// <summary>
		/// Per sideBlock bit, the index into the event list of the latest marker using that bit, or
		/// -1 when there is none.
		/// </summary>
		int[] lastMarkerAtside = new int[3];

		/// <summary>
		/// Cache of status effect markers reused between refreshes.
		/// </summary>
		List<Marker> statusEffectMarkers = new List<Marker>();

		public BasicAnimation hourGlass;

		private void OnAbilityPreview(object sender, AbilityPreview e)
		{
			SetPreviewAbility(e.previewCall.user, e.previewCall.ability);
			previewInvocation = e.previewCall;
			previewEvent = e;
		}

		private void OnAbilityPreviewStop(object sender, AbilityPreviewStop e)
		{
			ClearPreviewAbility();
		}

		/// <summary>
		/// Highlights only the markers belonging to the hovered unit, and dirties status effects
		/// because visuals shown on unit hover depend on hoverUnit.
		/// </summary>
		private void OnUnitHover(object sender, UnitHoverd ev)
		{
			foreach (var m in markers)
			{
				if (m.unit != ev.unit)
				{
					m.Highlight = false;
				}
				else
				{
					m.Highlight = true;
				}
			}

			hoverUnit = ev.unit;

			DirtyStatusEffects(null, null);
		}

		private void OnUnitHoverEnd(object sender, UnitHoverEnd ev)
		{
			foreach (var m in markers)
			{
				m.Highlight = false;
			}

			hoverUnit = null;

			DirtyStatusEffects(null, null);
		}

		private void OnTurnStart(object sender, TurnStartEvent ev)
		{
			if (hourGlass != null)
			{
				// Only units on side 0 restart the hourglass.
				if (ev.unit?.side == 0)
				{
					hourGlass.Restart();
				}
			}
		}

		private void OnTurnEnd(object sender, TurnEndEvent ev)
		{
		}

		private void OnStatusEffectHovered(object sender, StatusEffectHoverEvent ev)
		{
			// A hover start stores the effect and a hover end clears it.
			hoverEffect = ev.start ? ev.effect : null;

			DirtyStatusEffects(null, null);
		}

		private void OnArtifactHovered(object sender, ArtifactHoverEvent ev)
		{
			// Read by the HoverEffect check, which compares the artifact id with the effect's
			// config ID when no effect is hovered.
			hoverArtifact = ev.start ? ev.artifactDisplay : null;

			DirtyStatusEffects(null, null);
		}

		public CombatRunner combat
		{
			get => _combat;
			// Order matters: UnregisterCombatEvents reads the combat getter, so it must run before
			// _combat is replaced for the old runner's listeners to be removed.
			set
			{
				if (_combat != null)
				{
					UnregisterCombatEvents();
				}

				_combat = value;

				if (_combat != null)
				{
					RegisterCombatEvents();
				}
			}
		}

		/// <summary>
		/// Requires both the unit and the ability; ClearPreviewAbility turns it false.
		/// </summary>
		private bool HasAbilityPreview => previewAbility != null && previewCombatUnit != null;

		private void RegisterCombatEvents()
		{
			combat.events.AddListener<AbilityPreview>(OnAbilityPreview);
			combat.events.AddListener<AbilityPreviewStop>(OnAbilityPreviewStop);
			combat.events.AddListener<UnitHoverd>(OnUnitHover);
			combat.events.AddListener<UnitHoverEnd>(OnUnitHoverEnd);
			combat.events.AddListener<TurnStartEvent>(OnTurnStart);
			combat.events.AddListener<TurnEndEvent>(OnTurnEnd);
			// DirtyStatusEffects ignores its arguments, so it can serve directly as the status
			// change handler.
			combat.events.AddListener<StatusEffectChangeEvent>(DirtyStatusEffects);
			combat.events.AddListener<TickEvent>(OnTick);
		}

		private void UnregisterCombatEvents()
		{
			combat?.events.RemoveListener<AbilityPreview>(OnAbilityPreview);
			combat?.events.RemoveListener<AbilityPreviewStop>(OnAbilityPreviewStop);
			combat?.events.RemoveListener<UnitHoverd>(OnUnitHover);
			combat?.events.RemoveListener<UnitHoverEnd>(OnUnitHoverEnd);
			combat?.events.RemoveListener<TurnStartEvent>(OnTurnStart);
			combat?.events.RemoveListener<TurnEndEvent>(OnTurnEnd);
			combat?.events.RemoveListener<StatusEffectChangeEvent>(DirtyStatusEffects);
			combat?.events.RemoveListener<TickEvent>(OnTick);
		}

		private void OnEnable()
		{
			// Scene-level hover events follow the component's enable state, while combat events
			// follow the combat property.
			ObserverEngineScene.Events.AddListener<StatusEffectHoverEvent>(OnStatusEffectHovered);
			ObserverEngineScene.Events.AddListener<ArtifactHoverEvent>(OnArtifactHovered);
		}

		private void OnDisable()
		{
			// EventsDontCreate with ?. removes nothing when it returns null.
			ObserverEngineScene.EventsDontCreate?.RemoveListener<StatusEffectHoverEvent>(OnStatusEffectHovered);
			ObserverEngineScene.EventsDontCreate?.RemoveListener<ArtifactHoverEvent>(OnArtifactHovered);
		}

		/// <summary>
		/// Every tick dirties status markers because their stop ticks and first ticks are computed
		/// from CurrentTick.
		/// </summary>
		private void OnTick(object o, TickEvent ev)
		{
			DirtyStatusEffects(null, null);
		}

		private void DirtyStatusEffects(object o, object e)
		{
			needToRefershStatusMarkers = true;
		}

		int stableCounter;

		void Update()
		{
			if (combat != null)
				UpdateFromCombat();
		}

		/// <summary>
		/// Accumulates pixel gaps between consecutive sorted markers. Each gap is min(ticks,
		/// maxSpaceTicks) * prefferredTickspacing, plus 1 + log3 of the excess ticks; at spacing 5
		/// and max 20, a 29-tick gap gives 100 + 1 + 2 = 103. The gap is then widened so the marker
		/// clears earlier markers on shared slots, and markers past the bar are stacked at its
		/// right end.
		/// </summary>
		private void CalculateX(List<Marker> events)
		{
			int lastTick = combat.CurrentTick;
			float offset = 0;
			int lastTick2 = lastTick;

			lastMarkerAtside[0] = lastMarkerAtside[1] = lastMarkerAtside[2] = -1;


			for (int i = 0; i < events.Count; i++)
			{
				var m = events[i];

				// Measured from the previous marker's tick; the first marker is measured from
				// CurrentTick.
				float ticks = m.tick - lastTick2;

				// Moves the first marker left as the tick elapses; a marker on the current tick
				// with tickProgress 0.4 at spacing 5 gets a gap of -2.
				if (i == 0 && partialTickProgress)
					ticks -= tickProgress;

				float space = Math.Min(maxSpaceTicks, ticks) * prefferredTickspacing;

				if (ticks > maxSpaceTicks)
				{
					space += 1 + Mathf.Log(ticks - maxSpaceTicks, 3);
				}

				// prev.prefferedPos - offset turns the earlier marker's absolute position into a
				// gap from the current offset, so Max only ever widens the gap.
				for (int j = 0; j < lastMarkerAtside.Length; j++)
				{
					if (lastMarkerAtside[j] != -1)
					{
						var prev = events[lastMarkerAtside[j]];

						//if the marker the same side we should not put it close anymore
						if ((m.sideBlock & (TimelineMarker.Side)(1 << j)) != 0)
						{
							space = Mathf.Max(prev.prefferedPos - offset + minSpacing, space);
						}

						//if the marker on the other side, but this marker is from a characters info
						//note: CombatEvents don't have a specific character attached
						if (m.sideBlock != TimelineMarker.Side.None)
						{
							//check for different cases, when the StarTurn (player forever idle in local games, or in netgames possibly) happens to be both
							// on left and right at the same time, every marker after it must switch to not overlap it
							if (m.unit != prev.unit || prev.unit == null)
							{
								// Also applies across slots, for any earlier marker belonging to a
								// different unit or to no unit.
								space = Mathf.Max(prev.prefferedPos - offset + minSpacingOppositeSides, space);
							}
						}
					}
				}

				// Recorded after spacing, so each marker is compared only with markers before it.
				for (int j = 0; j < lastMarkerAtside.Length; j++)
				{
					if ((m.sideBlock & (TimelineMarker.Side)(1 << j)) != 0)
					{
						lastMarkerAtside[j] = i;
					}
				}

				offset += space;
				lastTick2 = m.tick;

				m.prefferedPos = offset;

				events[i] = m;
			}

			// Turn and ability markers beyond the bar width (minus 10 px) are stacked at the right
			// edge: with width 500 and minSpacingOppositeSides 2, they land at 502, 504 and so on.
			// SmallMarkers keep their computed positions.
			int width = (int)bar.rect.width - 10;
			int rightShift = width;

			for (int i = 0; i < events.Count; i++)
			{
				var m = events[i];
				if (m.type == TimelineMarkerType.Turn || m.type == TimelineMarkerType.OtherData)
				{
					if (m.prefferedPos > width)
					{
						rightShift += Math.Max(1, (int) minSpacingOppositeSides);
						m.prefferedPos = rightShift;
						events[i] = m;
					}
				}
			}
		}

		/// <summary>
		/// With unitsOnTopAndBottom, non-enemy units go on Top and enemies and a null unit on
		/// Bottom, and flip swaps them; otherwise every marker goes on Top and flip is ignored.
		/// </summary>
		TimelineMarker.Side TurnSide(CombatUnit unit, bool flip)
		{
			if (unitsOnTopAndBottom)
			{
				var ret = unit != null && unit.side != combat.ENEMY_SIDE
					? TimelineMarker.Side.Top
					: TimelineMarker.Side.Bottom;

				if (flip)
				{
					ret = ret == TimelineMarker.Side.Top
						? TimelineMarker.Side.Bottom
						: TimelineMarker.Side.Top;
				}

				return ret;
			}

			return TimelineMarker.Side.Top;
		}

		/// <summary>
		/// Maps spaceSlot to side and sideBlock: Top and Bottom block their own slot, Middle is
		/// drawn and blocks as Other, and None is drawn as Other but takes no part in spacing. The
		/// caller sets index.
		/// </summary>
		Marker CreateMarkerFromEffect(CombatRunner combat, CombatUnit unit, StatusEffect effect, StatusEffectTimelineVisuals visual, long tick)
		{
			Marker marker = new Marker();
			marker.tick = (int) tick;

			switch (visual.spaceSlot)
			{
				case StatusEffectTimelineVisuals.SpaceSlot.Top:
					marker.side = TimelineMarker.Side.Top;
					marker.sideBlock = marker.side;
					break;
				case StatusEffectTimelineVisuals.SpaceSlot.Bottom:
					marker.side = TimelineMarker.Side.Bottom;
					marker.sideBlock = marker.side;
					break;
				case StatusEffectTimelineVisuals.SpaceSlot.None:
					marker.side = TimelineMarker.Side.Other;
					marker.sideBlock = TimelineMarker.Side.None;
					break;
				case StatusEffectTimelineVisuals.SpaceSlot.Middle:
					marker.side = TimelineMarker.Side.Other;
					marker.sideBlock = marker.side;
					break;
			}

			marker.stable = stableCounter++;
			marker.data = effect;
			marker.unit = unit;
			marker.type = TimelineMarkerType.SmallMarker;
			marker.effectVisualConfig = visual;

			return marker;
		}

		/// <summary>
		/// Only CommonStatusEffect instances with timeline visuals produce markers. For each visual
		/// that passes its show condition, the code estimates the tick at which the effect runs
		/// out. It then emits either one marker at that end tick or one marker per OnTick firing,
		/// up to SMALL_MARKER_RANGE ticks ahead or the end tick.
		/// </summary>
		private void CreateMarkersFromEffect(CombatRunner combat, CombatUnit unit, StatusEffect effect, List<Marker> output)
		{
			if (effect.config.timelineVisuals == null)
				return;

			var ce = effect as CommonStatusEffect;

			if (ce == null)
				return;

			// 1-based position of the visual in the list, part of index so different visuals of
			// one effect at the same tick stay distinct.
			int vid = 0;

			foreach (var visual in effect.config.timelineVisuals)
			{
				vid++;

				bool show = false;

				switch (visual.showWhen)
				{
					case StatusEffectTimelineVisuals.ShowWhen.Always:
						show = true;
						break;
					case StatusEffectTimelineVisuals.ShowWhen.HoverUnit:
						// Effects with no unit (global systems) never pass this check.
						show = unit != null && (hoverUnit == unit);
						break;
					case StatusEffectTimelineVisuals.ShowWhen.HoverEffect:
						show = effect != null && (hoverEffect == effect);
						if (hoverEffect == null && hoverArtifact != null)
						{
							if (hoverArtifact.artifact?.id == effect.config.ID)
								show = true;
						}
						break;
				}

				if (show)
				{
					var pos = visual.position;

					OnTick onTIck = null;

					// When several OnTick callbacks exist, the last one is used.
					foreach (var cb in effect.config.callbacks.events)
					{
						if (cb is OnTick t)
						{
							onTIck = t;
						}
					}

					// -1 means no estimate; later checks require stopTick > 0.
					long stopTick = -1;

					var common = effect.config as CommonStatusEffectConfig;

					if (common != null)
					{
						if (visual.endType == StatusEffectTimelineVisuals.EndType.Auto && common.reduce == StatusEffectConfig.ReduceType.Tick && common.removeOn0)
						{
							//simple linear case
							stopTick = combat.CurrentTick + effect.Amount;

							if (visual.position == StatusEffectTimelineVisuals.Position.Auto)
								pos = StatusEffectTimelineVisuals.Position.OnAmountEnd;
						}
						else if (visual.endType == StatusEffectTimelineVisuals.EndType.Auto && common.reduce == StatusEffectConfig.ReduceType.Custom && common.removeOn0)
						{
							//very crude approximation for infinite but looped periodic effects
							if (onTIck != null)
							{
								bool isOnTick = false;

								// Counts as periodic only when an OnTick effect calls
								// ReduceStatusEffect on this effect's own config ID.
								foreach (var effect2 in onTIck.effects)
								{
									if (effect2 is GameplayEffectCall call)
									{
										if (call.id == "ReduceStatusEffect" && call.name == effect.config.ID)
										{
											isOnTick = true;
										}
									}
								}

								if (isOnTick)
								{
									long onTickInterval = 1;
									
									if (onTIck.step != null)
										onTickInterval = onTIck.step.Int(effect.evalContext, 1, true);

									// Ticks since the last firing: absolute callbacks align to
									// multiples of the interval from tick 0, others to
									// FirstApplyTick.
									long offsetFromSynced = 0;

									if (onTIck.absolute)
									{
										offsetFromSynced = combat.CurrentTick % onTickInterval;
									}
									else
									{
										offsetFromSynced = (combat.CurrentTick - ce.FirstApplyTick) % onTickInterval;
									}

									// For example, interval 4, Amount 3, CurrentTick 10 and
									// FirstApplyTick 3 give an offset of 7 % 4 = 3 and a stop tick
									// of 10 + 12 - 3 = 19, the third firing after 11 and 15.
									stopTick = combat.CurrentTick + effect.Amount * onTickInterval - offsetFromSynced;
									
									if (pos == StatusEffectTimelineVisuals.Position.Auto)
										pos = StatusEffectTimelineVisuals.Position.OnAmountEnd;
								}
							}
						}
					}

					//We have a simple linear reducing effect, show it as a single point
					if (pos == StatusEffectTimelineVisuals.Position.Auto && stopTick > 0)
					{
						pos = StatusEffectTimelineVisuals.Position.OnAmountEnd;
					}

					if (pos == StatusEffectTimelineVisuals.Position.OnAmountEnd && stopTick > 0)
					{
						var mark = CreateMarkerFromEffect(combat, unit, effect, visual, stopTick);
						// For example, visual 2 at tick 1043 gives 2000 + 43 = 2043.
						mark.index = vid * 1000 + mark.tick % 1000;

						output.Add(mark);
					}

					// An Auto visual with an OnTick callback and no end estimate becomes a series
					// of markers, one per firing.
					if (pos == StatusEffectTimelineVisuals.Position.Auto && onTIck != null)
					{
						pos = StatusEffectTimelineVisuals.Position.OnTick;
					}

					//There is a RandomTickLength hack to make player put some thought into start of combat
					if (pos == StatusEffectTimelineVisuals.Position.OnTick && onTIck != null)
					{
						long onTickInterval = 1;
						
						if (onTIck.step != null)
							onTickInterval = onTIck.step.Int(effect.evalContext, 1, true);

						long offsetFromSynced = 0;

						if (onTIck.absolute)
						{
							offsetFromSynced = combat.CurrentTick % onTickInterval;
						}
						else
						{
							offsetFromSynced = (combat.CurrentTick - ce.FirstApplyTick) % onTickInterval;
						}

						// Next firing after now: interval 4 with offset 3 at CurrentTick 10 gives
						// 11; offset 0 gives CurrentTick, which the next step moves on by one
						// interval.
						long firstTick = combat.CurrentTick + (offsetFromSynced > 0 ? onTickInterval - offsetFromSynced : 0);

						if (firstTick == combat.CurrentTick)
						{
							//Current tick processing means the callback was fired earlier, to account for RandomTickLength
							firstTick += onTickInterval;
						}
						
						long tick = combat.CurrentTick + SMALL_MARKER_RANGE;

						if (stopTick > 0)
							tick = Math.Min(tick, stopTick);	

						for (long i = firstTick; i <= tick; i += onTickInterval)
						{
							var mark = CreateMarkerFromEffect(combat, unit, effect, visual, i);
							mark.index = vid * 1000 + mark.tick % 1000;
							output.Add(mark);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the markers in this order: the current turn at CurrentTick, the runner's timeline
		/// entries, status effect markers (recomputed only when dirty) and preview markers. It then
		/// sorts them by tick, then status markers before others, then stable. The result is reused
		/// storage and is cleared first.
		/// </summary>
		void CreateFromRunner(List<Marker> result)
		{
			result.Clear();

			stableCounter = 0;

			if (combat.CurrentTurnEvent != null)
			{
				var marker = new Marker();
				marker.tick = combat.CurrentTick;
				marker.stable = stableCounter++;
				marker.type = TimelineMarkerType.Turn;
				marker.data = combat.CurrentTurnEvent;

				marker.unit = combat.CurrentTurnEvent.unit;
				marker.side = TurnSide(combat.CurrentTurnEvent.unit, false);
				marker.sideBlock = marker.side;
				result.Add(marker);
			}

			// The last marker added from the timeline, used to drop a turn that coincides with
			// that unit's ability.
			Marker? prevMarker = null;

			foreach (var ev in combat.Timeline)
			{
				var marker = new Marker();
				marker.tick = ev.Key.tick;
				marker.stable = stableCounter++;

				switch (ev.Value.type)
				{
					case TimelineEvent.Type.UnitTurn:
						marker.type = TimelineMarkerType.Turn;
						marker.data = ev.Value;
						marker.unit = ev.Value.unit;
						marker.side = TurnSide(marker.unit, false);
						marker.sideBlock = marker.side;

						//skip turn if previous maker was an ability
						if (prevMarker?.unit == marker.unit && prevMarker?.tick == marker.tick 
						    && (!abilityOnOppositeSide) && IntentAmount(marker.unit, null) > 0)
						{
							continue;
						} 
						break;
					case TimelineEvent.Type.Coroutine:
						// Coroutine entries need a call and a unit, and must not be set to hidden
						// by IntentAmount.
						if (ev.Value.call == null || ev.Value.unit == null || IntentAmount(ev.Value.unit, ev.Value.call) == AbilityShowAmount.None)
						{
							//Don't show hidden abilities
							continue;
						}

						marker.type = TimelineMarkerType.OtherData;
						marker.data = ev.Value;
						marker.unit = ev.Value.unit;
						marker.call = ev.Value.call;
						marker.side = TurnSide(marker.unit, abilityOnOppositeSide);
						marker.sideBlock = marker.side;
						break;
				}

				prevMarker = marker;

				result.Add(marker);
			}

			// The cache is rebuilt only when dirty; otherwise the previous status markers are
			// appended unchanged.
			if (needToRefershStatusMarkers)
			{
				statusEffectMarkers.Clear();

				foreach (var u in combat.units)
				{
					foreach (var e in u.statusEffect.items)
					{
						CreateMarkersFromEffect(combat, u, e.Item2, statusEffectMarkers);
					}
				}

				foreach (var e in combat.globalSystems.items)
				{
					CreateMarkersFromEffect(combat, null, e.Item2, statusEffectMarkers);
				}

				result.AddRange(statusEffectMarkers);

				needToRefershStatusMarkers = false;
			}
			else
			{
				result.AddRange(statusEffectMarkers);
			}

			if (HasAbilityPreview)
			{
				// Evaluates delay and delayAfter with -123 as the fallback result; if either comes
				// back at or below it, no preview is shown. Otherwise the delays pass through
				// CalculateDelays for the previewing unit.
				var context = combat.ExpressionContext(previewInvocation, true);

				int invokerDelay = (int) previewInvocation.ability.delay.Int(context, -123, false);
				int targetDelay = (int) previewInvocation.ability.delayAfter.Int(context, -123, false);

				if (invokerDelay > -123 && targetDelay > -123)
				{
					(invokerDelay, targetDelay) = combat.CalculateDelays(previewCombatUnit, invokerDelay, targetDelay, previewInvocation.ability);

					// The preview ability lands after invokerDelay, and the unit's following turn
					// (the reaction) after both delays; both are half-transparent on Top.
					Marker action = new Marker();
					action.tick = combat.CurrentTick + invokerDelay;
					action.stable = stableCounter++;
					action.type = TimelineMarkerType.OtherData;
					action.data = previewInvocation.ability;
					action.unit = previewCombatUnit;
					action.preview = true;
					action.call = previewInvocation;
					action.sideBlock = action.side = TimelineMarker.Side.Top;

					Marker reaction = new Marker();
					reaction.tick = combat.CurrentTick + invokerDelay + targetDelay;
					reaction.stable = stableCounter++;
					reaction.type = TimelineMarkerType.Turn;
					reaction.data = previewEvent.previewCall;
					reaction.unit = previewCombatUnit;
					reaction.sideBlock = reaction.side = TimelineMarker.Side.Top;
					reaction.preview = true;

					// For example, invokerDelay 3, targetDelay 0, intents shown and
					// abilityOnOppositeSide false add only the action at +3. With invokerDelay 0,
					// only the reaction is added.
					bool hideTargetDelay = invokerDelay > 0 && playerShowIntent > 0;

					if (hideTargetDelay)
					{
						result.Add(action);
					}

					if (!(hideTargetDelay && !abilityOnOppositeSide && targetDelay == 0))
					{
						result.Add(reaction);
					}
				}
			}

			// List.Sort is not stable, so stable provides a deterministic final tiebreak.
			result.Sort((x, y) =>
			{
				if (x.tick != y.tick)
				{
					return x.tick.CompareTo(y.tick);
				}

				var isCfgX = x.effectVisualConfig != null;
				var isCfgY = y.effectVisualConfig != null;

				if (isCfgX != isCfgY)
				{
					// true.CompareTo(false) is 1, so negating it puts the status effect marker
					// first at equal ticks.
					return -isCfgX.CompareTo(isCfgY); // SU statuses go below combat units
				}

				return x.stable.CompareTo(y.stable);
			});
		}

		TimelineMarker MakeMarkerWithVariants(MarkerGroup group)
		{
			// Instances come from IxnenexPoolManager and go back through FreeUIMarker.
			var marker = IxnenexPoolManager.Create(group.prefab, Vector3.zero, Quaternion.identity, null);

			if (group.backgroundVariants.Length != 0)
			{
				marker.background.sprite = group.backgroundVariants.RandomElement();
			}

			return marker;
		}

		/// <summary>
		/// Three display modes: an ability icon hides the portrait (with an intent badge when an
		/// intent is given), an intent alone keeps the portrait with a badge, and neither shows
		/// only the portrait. The tooltip needs a UITextHint on the intent icon.
		/// </summary>
		void UpdateMarkerContent(TimelineMarker result, Sprite content, IntentCategory intent = null, Sprite abilityIcon = null)
		{
			result.Image = content;

			result.abilityIcon.sprite = abilityIcon;
			result.intentIcon.sprite = intent != null ? intent.icon : null;
			if (intent != null)
				result.intentIcon.GetComponent<UITextHint>().tooltipDesc = intent.tooltip;

			if (abilityIcon != null)
			{
				result.intentIcon.gameObject.SetActive(intent != null);
				result.abilityIcon.enabled = true;
				result.contentImage.enabled = false;
			}
			else if (intent != null)
			{
				result.intentIcon.gameObject.SetActive(true);
				result.abilityIcon.enabled = false;
				result.contentImage.enabled = true;
			}
			else
			{
				result.intentIcon.gameObject.SetActive(false);
				result.abilityIcon.enabled = false;
				result.contentImage.enabled = true;
			}
		}

		/// <summary>
		/// Every side other than Top, Other included, uses the bottom configs.
		/// </summary>
		MarkerGroup GetTurnMarker(TimelineMarker.Side side)
		{
			if (side == TimelineMarker.Side.Top)
			{
				return showTime ? topMarkerConfigT : topMarkerConfig;
			}
			return showTime ? bottomMarkerConfigT : bottomMarkerConfig;
		}

		/// <summary>
		/// A null call or an unmatched type falls back to the first entry.
		/// </summary>
		IntentCategory GetIntentCategory(AbilityInvocation call)
		{
			foreach (var intent in intentVisuals)
			{
				if (call?.ability?.type == intent.type)
				{
					return intent;
				}
			}

			return intentVisuals[0];
		}

		Sprite GetIntentIcon(AbilityInvocation call)
		{
			foreach (var intent in intentVisuals)
			{
				if (call?.ability?.type == intent.type)
				{
					return intent.icon;
				}
			}

			return intentVisuals[0].icon;
		}

		/// <summary>
		/// Stores the marker data on the UI object and refreshes its visuals; the cast means combat
		/// must be a UiCombatRun.
		/// </summary>
		void UpdateMarkerContent(Marker marker, TimelineMarker result)
		{
			result.markerInfo = marker;

			ResourceManager resources = (combat as UiCombatRun).io.resources;

			if (marker.unit != null)
			{
				if (result.unphasedIcon != null)
				{
					// Unphased shows when the unit has the cw.unphased status or the ability
					// carries the unshiftable tag; it is only touched for markers with a unit.
					bool unphased = false;
					unphased |= marker.unit.StatusAmount("cw.unphased") > 0;

					if (marker.call?.ability?.tags.Contains("unshiftable") == true)
					{
						unphased = true;
					}

					result.unphasedIcon.enabled = unphased;
				}
			}


			switch (marker.type)
			{
				case TimelineMarkerType.Turn:
					var content = ResourceExtensions.GetSmallPortrait(resources, marker.unit?.config, marker.unit?.side ?? 0);
					UpdateMarkerContent(result, content);
					break;
				case TimelineMarkerType.OtherData:
					var amount = IntentAmount(marker.unit, marker.call);
					IntentCategory intent = null;
					Sprite abilityIcon = null;

					if (amount >= AbilityShowAmount.Intent)
					{
						intent = GetIntentCategory(marker.call);
					}

					if (amount == AbilityShowAmount.Ability)
					{
						abilityIcon = AbilityButtonConfig.GetAbilitySprite(marker.call.ability);
					}

					content = ResourceExtensions.GetSmallPortrait(resources, marker.unit?.config, marker.unit?.side ?? 0);
					UpdateMarkerContent(result, content, intent, abilityIcon);
					break;
				case TimelineMarkerType.SmallMarker:
					UpdateStatusEffectSprite(marker, result, resources);
					break;
			}

			// Used by ShowEvents to order siblings among markers at the same position.
			result.stableIndex = marker.stable;
		}

		/// <summary>
		/// A named sprite also sets size and offset, but only when no custom prefab supplies the
		/// layout; priority is always copied and sorts first in ShowEvents.
		/// </summary>
		private static void UpdateStatusEffectSprite(Marker marker, TimelineMarker result, ResourceManager resources)
		{
			Sprite sprite = null;
			if (!string.IsNullOrEmpty(marker.effectVisualConfig.sprite))
			{
				//Can be null is sprite not found
				sprite = resources.GetSprite(marker.effectVisualConfig.sprite);
			
				result.contentImage.sprite = sprite;
				if (sprite != null && string.IsNullOrEmpty(marker.effectVisualConfig.prefab))
				{
					//update rect transform ONLY if no custom prefab
					result.contentImage.rectTransform.sizeDelta = sprite.rect.size;
					result.contentImage.rectTransform.anchoredPosition = marker.effectVisualConfig.offset;	
				}
			}
			
			result.priority = marker.effectVisualConfig.priority;
		}

		/// <summary>
		/// Turn and ability markers come from the side's MarkerGroup; status markers use the prefab
		/// named in their config, or smallMarkerPrefab when none is found. data and index set here
		/// are the identity ShowEvents matches on.
		/// </summary>
		TimelineMarker makeUIObject(Marker marker)
		{
			ResourceManager resources = (combat as UiCombatRun).io.resources;
			TimelineMarker result = null;

			switch (marker.type)
			{
				case TimelineMarkerType.Turn:
					var unit = marker.unit;
					var markerGrp = GetTurnMarker(marker.side);
					result = MakeMarkerWithVariants(markerGrp);
					UpdateMarkerContent(marker, result);

					result.unit = unit;
					break;
				case TimelineMarkerType.OtherData:
					var _unit = marker.unit;
					result = MakeMarkerWithVariants(GetTurnMarker(marker.side));
					UpdateMarkerContent(marker, result);

					result.unit = _unit;
					break;
				case TimelineMarkerType.SmallMarker:
					var __unit = marker.unit;
					TimelineMarker tm = null;

					if (!string.IsNullOrEmpty(marker.effectVisualConfig.prefab))
					{
						tm = resources.GetPrefabt<TimelineMarker>(marker.effectVisualConfig.prefab, DevTools.DevToolsEnabled);
					}

					if (tm == null)
					{
						tm = smallMarkerPrefab.GetComponent<TimelineMarker>();
					}

					result = IxnenexPoolManager.Create(tm, Vector3.zero, Quaternion.identity, null);

					UpdateMarkerContent(marker, result);

					result.unit = __unit;
					break;
			}

			result.transform.SetParent(markerContainer, false);

			result.data = marker.data;
			result.index = marker.index;

			var cg = result.GetComponent<CanvasGroup>();
			if (cg != null)
			{
				cg.alpha = marker.preview ? 0.5f : 1;
			}

			(result.transform as RectTransform).anchoredPosition = Vector2.zero;

			// FreeUIMarker removes these listeners before the object goes back to the pool.
			result.OnPointerEnter.AddListener(OnHoverMarker);
			result.OnPointerExit.AddListener(OnHoverEndMarker);

			return result;
		}

		/// <summary>
		/// Parallel to markers: for each existing UI object, the event index that claimed it this
		/// frame, or -1.
		/// </summary>
		List<int> usedUiObjects = new List<int>();
		public RectTransform markerContainer;
		List<TimelineMarker> markers = new List<TimelineMarker>();

		List<TimelineMarker> newMarkers = new List<TimelineMarker>();

		/// <summary>
		/// Reconciles the event list with the live UI objects: each event reuses an object with the
		/// same data (reference equality) and index, or gets a new one. Unclaimed objects return to
		/// the pool, and the rest are resorted and given matching sibling order.
		/// </summary>
		void ShowEvents(List<Marker> events)
		{
			//Cul to make ObjectPool not die
			while (usedUiObjects.Count > markers.Count)
			{
				usedUiObjects.RemoveRange(markers.Count, usedUiObjects.Count - markers.Count);
			}

			while (usedUiObjects.Count < markers.Count)
			{
				usedUiObjects.Add(-1);
			}

			// Every object starts the pass unclaimed.
			for (int i = 0; i < usedUiObjects.Count; i++)
			{
				usedUiObjects[i] = -1;
			}

			newMarkers.Clear();

			for (int i = 0; i < events.Count; i++)
			{
				bool found = false;
				var offset = events[i].prefferedPos;

				TimelineMarker item = null;

				if (!recreateMarkers)
				{
					for (int j = 0; j < markers.Count; j++)
					{
						if (markers[j].data == events[i].data && markers[j].index == events[i].index)
						{
							usedUiObjects[j] = i;
							item = markers[j];
							found = true;
							break;
						}
					}
				}

				if (!found)
				{
					item = makeUIObject(events[i]);

					var itemRect = item.transform as RectTransform;
					itemRect.anchorMin = itemRect.anchorMax = new Vector2(0f, 0.5f);
					// New objects are placed at their target offset right away; reused ones keep
					// their current position here and only get a new PreferredPos.
					itemRect.anchoredPosition = new Vector2(offset, 0);

					newMarkers.Add(item);
				}
				else
				{
					UpdateMarkerContent(events[i], item);
				}

				item.PreferredPos = offset;
				item.tick = events[i].tick;

				if (item.tickText != null)
				{
					// Shows ticks remaining until the marker.
					item.tickText.SetInstantValue(events[i].tick - combat.CurrentTick);
				}

				// Status effect markers keep the motion settings from their own prefab.
				if (!(item.data is StatusEffect))
				{
					item.moveT = moveT;
					item.minSpeed = minSpeed;
				}
			}

			int used = 0;

			// Compacts claimed objects to the front in their old order and frees the others.
			for (int i = 0; i < markers.Count; i++)
			{
				if (usedUiObjects[i] >= 0)
				{
					markers[used] = markers[i];
					used++;
				}
				else
				{
					FreeUIMarker(markers[i]);
				}
			}

			markers.RemoveRange(used, markers.Count - used);

			//Move new markers to back of prefab list to prevent change active order of old ones
			markers.AddRange(newMarkers);
			newMarkers.Clear();

			// Sort by priority, then by x when positions differ by more than 0.01, then by
			// stableIndex; sibling order then makes later markers draw on top.
			markers.Sort((x, y) =>
			{
				if (x.priority == y.priority)
				{
					if (Math.Abs(x.PreferredPos - y.PreferredPos) > 0.01f)
						return x.PreferredPos.CompareTo(y.PreferredPos);
					return x.stableIndex.CompareTo(y.stableIndex);
				}

				return x.priority.CompareTo(y.priority);
			});

			for (int i = 0; i < markers.Count; i++)
				markers[i].transform.SetSiblingIndex(i);

			recreateMarkers = false;
		}

		/// <summary>
		/// For ability markers of player units, or of enemies when enemyShowIntent is Ability,
		/// fills the description panel. It then announces the hover, which OnUnitHover also listens
		/// for.
		/// </summary>
		void OnHoverMarker(TimelineMarker marker)
		{
			if (marker.markerInfo.call != null)
			{
				if (marker.unit != null)
				{
					bool isPlayer = marker.unit.side == combat.PLAYER_SIDE;

					var showAlways = isPlayer || enemyShowIntent >= AbilityShowAmount.Ability;

					if (showAlways)
					{
						CombatUIInteractions cardPanel = CombatUIInteractions.instance;

						var rep = cardPanel.runner.data;

						var ab = marker.markerInfo.call.InitialAbility;

						if (ab != null)
						{
							if (marker.markerInfo.call.baseAmountOverride != null)
							{
								// Copied before the amount is overridden so the invocation's
								// ability itself is left unchanged.
								ab = ab.Copy();
								ab.amount = marker.markerInfo.call.baseAmountOverride;
							}

							cardPanel.abilityDescriptionPanel.SetupFromCombat(cardPanel.runner);
							cardPanel.abilityDescriptionPanel.SetCurrentUser(marker.unit);
							cardPanel.abilityDescriptionPanel.SetFromAbility(ab, cardPanel?.events);

							cardPanel.bottomPanels |= CombatUIInteractions.BottomPanels.AbilityDescription;
						}
					}
				}
			}

			if (marker.unit != null)
			{
				combat.events.SendEvent(marker.unit, new UnitHoverd() { unit = marker.unit });
			}
		}

		void OnHoverEndMarker(TimelineMarker marker)
		{
			CombatUIInteractions.instance.bottomPanels &= ~(CombatUIInteractions.BottomPanels.CommandReference |
			                                                CombatUIInteractions.BottomPanels.AbilityDescription);

			if (marker.unit != null)
			{
				combat.events.SendEvent(marker.unit, new UnitHoverEnd() { unit = marker.unit });
			}
		}

		/// <summary>
		/// Clears references and listeners so a pooled object carries nothing into its next use.
		/// </summary>
		void FreeUIMarker(TimelineMarker marker)
		{
			marker.data = null;
			marker.unit = null;
			marker.OnPointerEnter.RemoveAllListeners();
			marker.OnPointerExit.RemoveAllListeners();

			IxnenexPoolManager.Return(marker.gameObject);
		}

		/// <summary>
		/// Puts a line at each multiple of majorTickMarkers after the current tick. Between
		/// consecutive markers, x is interpolated linearly from their positions, so lines follow
		/// the compressed spacing; after the last marker lines use prefferredTickspacing until they
		/// pass the bar width.
		/// </summary>
		void UpdateTickMarkers()
		{
			int tick = combat.CurrentTick;

			// The next multiple strictly after the current tick: 23 with interval 10 gives 30, and
			// 30 gives 40.
			tick += majorTickMarkers - (tick % majorTickMarkers);

			float lastTick = combat.CurrentTick;

			if (partialTickProgress)
			{
				lastTick += tickProgress;
			}

			float lastX = 0;

			float posMul = prefferredTickspacing;

			int _markC = 0;

			foreach (var eve in lineEvents)
			{
				int newTick = eve.tick;
				float newX = eve.prefferedPos;

				// The 0.5 guard keeps the divisor away from zero when markers share a tick. For
				// example, from tick 23.4 at x 0 to tick 35 at x 60, posMul is about 5.17 and tick
				// 30 lands near x 34.
				while (tick < newTick && newTick - lastTick > 0.5f)
				{
					posMul = (newX - lastX) / (newTick - lastTick);

					float _offset = (tick - lastTick) * posMul + lastX;

					//put ticks
					RectTransform _mark = null;

					if (_markC < tickMarkers.Count)
					{
						_mark = tickMarkers[_markC++];
					}
					else
					{
						_mark = Instantiate(tickPrefab, bar)
							.GetComponent<RectTransform>();
						tickMarkers.Add(_mark);
						_markC++;
					}

					_mark.gameObject.SetActive(true);

					_mark.localPosition = _mark.localPosition
						.ChangeX(_offset);

					tick += majorTickMarkers;
				}

				lastTick = newTick;
				lastX = newX;
			}

			posMul = prefferredTickspacing;

			while (true)
			{
				float _offset = (tick - lastTick) * posMul + lastX;

				// Stops past the bar width or at a cap of 1000 lines.
				if (_offset > bar.rect.width || _markC > 1000)
					break;

				//put ticks
				RectTransform _mark = null;

				if (_markC < tickMarkers.Count)
				{
					_mark = tickMarkers[_markC++];
				}
				else
				{
					_mark = Instantiate(tickPrefab, bar).GetComponent<RectTransform>();
					tickMarkers.Add(_mark);
					_markC++;
				}

				_mark.gameObject.SetActive(true);

				_mark.localPosition = _mark.localPosition
					.ChangeX(_offset);

				tick += majorTickMarkers;
			}

			for (int i = _markC; i < tickMarkers.Count; i++)
			{
				tickMarkers[i].gameObject.SetActive(false);
			}
		}

		void UpdateFromCombat()
		{
			// The cast requires a UiCombatRun; for example, 0.3 s left of a 1.2 s tick gives
			// progress 0.75.
			UiCombatRunner ct = (combat as UiCombatRun).io;

			tickProgress = Mathf.Clamp01(1f - ct.TimeUntilTickIncrease / ct.CurrentTickLength);

			// Order matters: positions depend on the rebuilt list, and ShowEvents and the tick
			// lines read those positions.
			CreateFromRunner(lineEvents);

			CalculateX(lineEvents);

			ShowEvents(lineEvents);

			UpdateTickMarkers();
		}

		/// <summary>
		/// Stores only source and ability; OnAbilityPreview sets the invocation and event that
		/// CreateFromRunner also reads.
		/// </summary>
		public void SetPreviewAbility(CombatUnit source, CombatAbility ability, CombatUnit target = null)
		{
			previewCombatUnit = source;
			previewAbility = ability;
		}

		public void ClearPreviewAbility()
		{
			previewCombatUnit = null;
			previewAbility = null;
		}

		/// <summary>
		/// Forces every UI marker to be rebuilt on the next ShowEvents.
		/// </summary>
		[ContextMenu("Clean reused prefabs")]
		public void CleanCache()
		{
			recreateMarkers = true;
		}
	}
}
