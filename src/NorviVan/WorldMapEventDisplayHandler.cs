/*
 * Runs the events attached to world-map nodes and keeps their nesting in the session's event
 * stack. `ShowEvent` records and pushes an event, then calls the handler registered for its exact
 * runtime type. Each handler either shows UI whose callback continues the flow, starts a nested
 * event through `ShowEvent`, or calls `FinishNodeInteraction` directly. `FinishNodeInteraction`
 * unwinds the stack, resuming any `EventSequence` at its next step, then marks the node, shows a
 * pending conversation and announces `MapEventDone`. Combat events switch to the combat scene, and
 * `ProcessCombatResult` resumes the flow when the map is set up again.
 */
using NorviVan.MapGraph;
using System;
using System.Collections.Generic;
using System.Linq;
using NorviVan.UI;
using Febucci.UI.Core;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NorviVan
{
    /// <summary>
    /// One component implements every typed handler interface itself; `Awake` registers each of
    /// them in `handlers`, and dispatch happens through that dictionary rather than through the
    /// interfaces directly.
    /// </summary>
    public class WorldMapEventDisplayHandler : MonoBehaviour,
        IMapEventHandler<MapEventData>,
        IMapEventHandler<MapCombatEvent>,
        IMapEventHandler<MapRefEvent>,
        IMapEventHandler<MapStopEvent>,
        IMapEventHandler<ChangePartyHealth>,
        IMapEventHandler<GetTeamMember>,
        IMapEventHandler<ResourceAcquisition>,
        IMapEventHandler<MapShelter>,
        IMapEventHandler<RandomizedMapEvent>,
        IMapEventHandler<MapRandomizedRewardAcquisition>,
        IMapEventHandler<LoadNextMap>,
        IMapEventHandler<MapCustomWindow>,
        IMapEventHandler<EventSequence>,
        IMapEventHandler<KillPartyMemberEvent>,
        IMapEventHandler<HiddenEffects>
    {
        /// <summary>
        /// Shared dialog used for choice events, informational text and the coin-toss animation for
        /// stat checks.
        /// </summary>
        public ChoiceEventDisplay eventDisplay;
        /// <summary>
        /// Coin prefab for a passed stat check; it is instantiated under `eventDisplay` and must
        /// carry a `BasicAnimation` in its children, whose completion drives the rest of the toss.
        /// </summary>
        public GameObject coinGoodPrefab;
        /// <summary>
        /// Coin prefab for a failed stat check, with the same `BasicAnimation` requirement as the
        /// good coin.
        /// </summary>
        public GameObject coinBadPrefab;
        /// <summary>
        /// Played when the animation of a good coin finishes.
        /// </summary>
        public AudioClip coinGoodAudio;
        /// <summary>
        /// Played when the animation of a bad coin finishes.
        /// </summary>
        public AudioClip coinBadAudio;
        /// <summary>
        /// Played as soon as either coin is spawned, before its animation ends.
        /// </summary>
        public AudioClip coinThrowAudio;
        /// <summary>
        /// Shows the first scheduled conversation after an interaction ends; it also supplies the
        /// localized messages for emotion journal entries.
        /// </summary>
        public ConversationDisplay conversationDisplay;
        /// <summary>
        /// Passed through to the event, reward and conversation displays.
        /// </summary>
        public ResourceManager resources;
        /// <summary>
        /// Shows or silently applies rewards; its `onFinish` callbacks are where reward events
        /// continue the flow.
        /// </summary>
        public MapRewardMenu mapRewardDisplay;

        /// <summary>
        /// Replaced in `Awake` with a new instance, so any value assigned from outside before then
        /// is discarded; its `scheduledConversationEvents` list collects conversations until
        /// `ProcessConversations` drains it.
        /// </summary>
        public ConversationEngine conversationEngine;

        /// <summary>
        /// Untyped form of a handler, so that handlers for different event types can be stored in
        /// one dictionary.
        /// </summary>
        delegate void GenericMapEventFunc(
            MapEventData data,
            GameSession session,
            LoadedMapData mapData,
            MapState.Node mapNode);

        /// <summary>
        /// Keyed by the exact event type, and `ShowEvent` looks up `GetType()`, so a subclass of a
        /// registered type with no entry of its own is not routed to its base type's handler.
        /// </summary>
        private Dictionary<Type, GenericMapEventFunc> handlers = new();

        /// <summary>
        /// Runs once before `OnEnable`. `Dictionary.Add` throws on a duplicate key, so each event
        /// type may be registered only once.
        /// </summary>
        private void Awake()
        {
            // Check for any possible bindings now, if not - delegate will not be fired.
            AddEventHandler<MapEventData>(this);
            AddEventHandler<MapCombatEvent>(this);
            AddEventHandler<MapRefEvent>(this);
            AddEventHandler<MapStopEvent>(this);
            AddEventHandler<ChangePartyHealth>(this);
            AddEventHandler<GetTeamMember>(this);
            AddEventHandler<ResourceAcquisition>(this);
            AddEventHandler<MapShelter>(this);
            AddEventHandler<RandomizedMapEvent>(this);
            AddEventHandler<MapRandomizedRewardAcquisition>(this);
            AddEventHandler<LoadNextMap>(this);
            AddEventHandler<MapCustomWindow>(this);
            AddEventHandler<EventSequence>(this);
            AddEventHandler<KillPartyMemberEvent>(this);
            AddEventHandler<HiddenEffects>(this);
            // Every finished interaction triggers another defeat check, in addition to the one
            // inside `FinishNodeInteraction`.
            ObserverEngineScene.Events.AddListener<MapEventDone>(OnMapEventDone);

            // Created before the emotion listener is attached; emotion events then reach
            // `OnCharacterEmotionChange`.
            conversationEngine = new ConversationEngine();

            ObserverEngineScene.Events.AddListener<ConversationEngine.EmotionChangeEvent>(OnCharacterEmotionChange);
        }

        private void OnEnable()
        {
            // Subscribed while the component is enabled, so team-member removals can schedule a
            // conversation.
            ObserverEngineG.Events.AddListener<TeamMemberRemovedEvent>(OnTeamMemberRemoved);
        }

        private void OnDisable()
        {
            // `?.` skips removal when the call returns null.
            ObserverEngineG.EventsDontCreate?.RemoveListener<TeamMemberRemovedEvent>(OnTeamMemberRemoved);
        }

        private void Start()
        {
        }

        private void Update()
        {
        }

        /// <summary>
        /// Wraps a typed handler in an untyped delegate under the key `typeof(T)`. The cast
        /// `(T)data` holds because dispatch uses the event's runtime type as the key, so only
        /// events of exactly `T` reach it.
        /// </summary>
        private void AddEventHandler<T>(IMapEventHandler<T> handler) where T : MapEventData
        {
            handlers.Add(typeof(T), (data, session, mapData, mapNode) =>
            {
                handler?.HandleMapEvent((T)data, session, mapData, mapNode);
            });
        }

        /// <summary>
        /// Entry point for a node. A completed node does nothing; otherwise any previous
        /// interaction on the stack is dropped and the node's event is shown.
        /// </summary>
        public void ShowEvent(MapState.Node mapNode, GameSession session, LoadedMapData map)
        {
            if (mapNode is { completed: true })
            {
                return;
            }

            session.eventContext.eventStack.Clear();
            
            // A waypoint node with no event id gets its content from a pool. The lookup uses
            // `contentNode` when it is set and falls back to `pointId`, and nothing happens if the
            // point is not in `PointDict`.
            if (String.IsNullOrEmpty(mapNode.eventId) && mapNode.waypointType != WaypointType.NONE)
            {
                var pointId = mapNode.pointId;
                if (!String.IsNullOrEmpty(mapNode.contentNode))
                {
                    pointId = mapNode.contentNode;
                }

                var pointDesc = map.baseMapData.PointDict.GetValueOrDefault(pointId);
                if (pointDesc != null)
                {
                    MapGenerator.FillPoolNode(pointDesc, mapNode, session, map.content);
                }
            }
            
            // The event id is read only after the optional pool fill, so an id set during that
            // step is used here.
            var eventId = mapNode.eventId;
            if (string.IsNullOrEmpty(eventId))
            {
                return;
            }

            var mapEventData = map.content.GetEvent(mapNode.eventId);
            // Only events that are found are added to `recentEvents`. Unlike the id overload, an
            // event missing here only logs, and the node is left as it was.
            if (mapEventData != null)
            {
                session.recentEvents.Enqueue(mapNode.eventId);
                ShowEvent(mapEventData, session, map, mapNode);
            }
            else
            {
                Debug.LogWarning("Event " + eventId + " not found");
            }
        }

        /// <summary>
        /// Shows an event by id. When the id is unknown, the interaction is ended with the node
        /// marked completed, so the flow does not stall waiting for a handler.
        /// </summary>
        public void ShowEvent(string id, GameSession session, LoadedMapData map, MapState.Node mapNode)
        {
            var mapEvent = map.content.GetEvent(id);
            if (mapEvent != null)
            {
                ShowEvent(mapEvent, session, map, mapNode);
            }
            else
            {
                this.FinishNodeInteraction(session, map, mapNode, markCompleted: true);
                Debug.LogWarning("Event " + id + " not found");
            }
        }

        /// <summary>
        /// Core dispatch, also used for nested events and sequence steps. A null event, for example
        /// a choice with no resulting action, ends the interaction.
        /// </summary>
        public void ShowEvent(MapEventData mapEventData, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            if (mapEventData == null)
            {
                this.FinishNodeInteraction(session, mapData, mapNode, markCompleted: true);
                return;
            }

            session.mapState.visitedEvents.Add(mapEventData.id);
            session.visitedEvents.Add(mapEventData.id);
            // The push comes before the handler runs, so the handler and `FinishNodeInteraction`
            // see this event on top of the stack.
            session.eventContext.PushEvent(mapEventData.id);

            // Conversation scheduling is rolled before the handler runs; the conversation is only
            // shown later by `ProcessConversations`.
            this.AttemptScheduleConversation(mapEventData, session, mapData);

            var handler = handlers.GetValueOrDefault(mapEventData.GetType());
            if (handler != null)
            {
                // The event's `actionTime` is charged only when a handler exists for its type.
                session.time.AddTime(mapEventData.actionTime);
                handler(mapEventData, session, mapData, mapNode);
            }
            else
            {
                Debug.LogError("Missing event handler");
            }

            // The journal entry is added after the handler returns. A handler that synchronously
            // shows nested events therefore logs those events first and this outer event after
            // them.
            StoryJournal.JournalLogRecord entry = mapEventData.GetLogEntry(session, SingletonTemplate<GameData>.instance);
            session.storyJournal.AddLogRecord(entry);
        }

        /// <summary>
        /// Copies the team into a fresh list typed as `ICharacter`, so changes to the returned list
        /// do not touch `session.teamMembers`.
        /// </summary>
        private List<ConversationEngine.ICharacter> PrepareTeamMembers(GameSession session)
        {
            List<ConversationEngine.ICharacter> charList = new List<ConversationEngine.ICharacter>();
            foreach (var member in session.teamMembers)
            {
                charList.Add(member);
            }

            return charList;
        }

        /// <summary>
        /// Asks the conversation engine for a conversation matching `trigger`, optionally forcing
        /// the first or second participant. A non-null result is queued; an empty trigger does
        /// nothing.
        /// </summary>
        public void AttemptScheduleConversation(string trigger, GameSession session, LoadedMapData mapData, PlayerCharacter p1Override = null, PlayerCharacter p2Override = null)
        {
            IRandomGenerator random = new UnityRandomGenerator();
            if (String.IsNullOrEmpty(trigger))
            {
                return;
            }

            ConversationEngine.TriggeredConversationEvent cev = null;
            cev = conversationEngine.TriggerEvent(
                    trigger,
                    mapData.content.conversations,
                    session,
                    session.triggeredConversations,
                    p1Override: p1Override,
                    p2Override: p2Override
                );

            if (cev != null)
            {
                // Several conversations can queue up, but `ProcessConversations` shows only the
                // first and drops the rest.
                conversationEngine.scheduledConversationEvents.Add(cev);
            }
        }

        /// <summary>
        /// Uses the event's optional `possibleConversation`: with `chance` as a percentage roll,
        /// its trigger is scheduled.
        /// </summary>
        public void AttemptScheduleConversation(MapEventData mapEvent, GameSession session, LoadedMapData mapData)
        {
            IRandomGenerator random = new UnityRandomGenerator();
            if (mapEvent.possibleConversation != null && mapEvent.possibleConversation.trigger != null)
            {
                if (random.ChancePercent(mapEvent.possibleConversation.chance))
                {
                    AttemptScheduleConversation(mapEvent.possibleConversation.trigger, session, mapData);
                }
            }
        }

        /// <summary>
        /// Only removals flagged `killed` schedule the `teammate_death` trigger, with the removed
        /// character forced as the second participant.
        /// </summary>
        private void OnTeamMemberRemoved(object sender, TeamMemberRemovedEvent e)
        {
            UnityRandomGenerator random = new UnityRandomGenerator();
            if (e.killed && random.ChancePercent(100))
            {
                AttemptScheduleConversation("teammate_death", Profile.GetSession(), SingletonTemplate<GameData>.instance.mapData, p2Override: e.target);
            }
        }

        /// <summary>
        /// Ends the current step and unwinds the event stack from the top. When it meets an
        /// `EventSequence` with steps left, it shows the next step and returns, leaving the
        /// sequence on the stack. The node is finalized only once the stack is fully unwound.
        /// </summary>
        private void FinishNodeInteraction(GameSession session, LoadedMapData mapData, MapState.Node mapNode, bool markCompleted = true, bool sceneTransition = false, string upTo = null)
        // upTo is specific event that should end interactions rather than all of them
        {
            EventContext evc = session.eventContext;
            var eventStack = evc.eventStack;
            // The bottom item is captured before unwinding, because it decides whether the node
            // becomes completed and is reported in `MapEventDone`.
            string rootCoreEventId = null;

            if (eventStack.Count > 0)
            {
                rootCoreEventId = eventStack[0].id;
            }

            while (eventStack.Count >= 1)
            {
                var eventStackItem = eventStack.Last();
                var sequence = mapData.content.GetEvent(eventStackItem.id) as EventSequence;
                // Sequences are advanced only when no `upTo` target is pending; while one is
                // pending, every item is popped until the target itself is reached.
                if (sequence != null && upTo == null)
                {
                    eventStackItem.progress++;
                    // Steps whose condition evaluates false are skipped. For example, with three
                    // steps, progress 0 just finished and step 1 failing its condition, progress
                    // goes to 1 and then to 2, and step 2 is shown. Once progress reaches
                    // `steps.Length`, the loop exits and the sequence is popped like any other
                    // event.
                    while (eventStackItem.progress >= 0 && eventStackItem.progress < sequence.steps.Length)
                    {
                        // event chain logic
                        var subEvent = sequence.steps[eventStackItem.progress];
                        var evalContext = SessionRuntime.instance.ExpressionContext;
                        const bool logDependencies = true;

                        if (subEvent.condition != null &&
                            !subEvent.condition.EvalBool(evalContext, errorValue: false, logDependencies))
                        {
                            eventStackItem.progress++;
                        }
                        else
                        {
                            // The advanced item is stored back into the top slot before the step
                            // is shown, so the stack holds the new progress when this method runs
                            // again.
                            evc.eventStack[eventStack.Count - 1] = eventStackItem;
                            // The step pushes itself above the sequence. When the step finishes,
                            // it is popped first, and the loop then returns here to pick the
                            // following step.
                            ShowEvent(sequence.steps[eventStackItem.progress], session, mapData, mapNode);
                            return;
                        }
                    }
                }

                // Reaching the `upTo` event clears the target, so items below it may resume their
                // sequences. That event is still popped below. If no item has that id, every item
                // is popped without advancing any sequence.
                if (eventStackItem.id == upTo)
                    upTo = null;

                // after list finish
                ObserverEngineScene.SendEvent<MapEventStepDone>(this,
                    new MapEventStepDone()
                    {
                        id = eventStackItem.id,
                    }
                );

                // pop event
                eventStack.RemoveAt(evc.eventStack.Count() - 1);
            }

            eventStack.Clear();

            if (mapNode != null)
            {
                MapEventData rootEvent = null;
                if (rootCoreEventId != null)
                {
                    rootEvent = mapData.content.GetEvent(rootCoreEventId);
                }

                // `&&` binds tighter than `||`. An unknown root always completes the node; a known
                // root completes it only when it is not recurring and `markCompleted` is set. For
                // example, an escape from a non-recurring event leaves the node open, and a
                // recurring root never closes it.
                if (rootEvent == null || !rootEvent.recurring && markCompleted)
                {
                    mapNode.completed = true;
                }

                mapNode.visited = true;

                Debug.Log("marking node " + mapNode.pointId + " completed");
            }

            // A defeat stops here, without conversations or a `MapEventDone` notification.
            if (SessionRuntime.instance.DefeatCheck())
            {
                return;
            }

            // A scene change skips conversations, so no conversation window opens as the map is
            // left.
            if (!sceneTransition)
            {
                this.ProcessConversations(session, mapData);
            }

            ObserverEngineScene.SendEvent<MapEventDone>(this, new MapEventDone() { rootEvent = rootCoreEventId });
        }

        /// <summary>
        /// Shows at most one queued conversation after an interaction, forcing an `idle_rumination`
        /// attempt after a stretch of nodes without one.
        /// </summary>
        private void ProcessConversations(GameSession session, LoadedMapData mapData)
        {
            CampaignRules.LevelNode node = session.GameRules.GetLevelNode(session.campaignNode);
            // Campaign nodes that disable conversations discard anything queued, so it cannot be
            // shown later.
            if (node is { disableConversation: true })
            {
                conversationEngine.scheduledConversationEvents.Clear();
                return;
            }
            
            session.nodesWithoutConversation += 1;
            // The counter grows on every finished interaction and is reset only when a
            // conversation is shown. For example, after five interactions in a row with nothing
            // shown and nothing queued, an idle conversation is attempted.
            if (conversationEngine.scheduledConversationEvents.Count <= 0 && session.nodesWithoutConversation >= 5)
            {
                this.AttemptScheduleConversation("idle_rumination", session, mapData);
            }

            if (conversationEngine.scheduledConversationEvents.Count > 0)
            {
                session.nodesWithoutConversation = 0;
                conversationDisplay.Show(conversationEngine, session, conversationEngine.scheduledConversationEvents[0], resources);
                conversationEngine.scheduledConversationEvents.Clear();
            }
        }

        /// <summary>
        /// Continues an interaction that was interrupted, for example by a scene change. An empty
        /// stack means nothing is pending.
        /// </summary>
        public void ResumeNodeInteraction(GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            var evc = session.eventContext;
            var eventStack = evc.eventStack;
            if (eventStack.Count == 0) return;
            MapEventData mapEvent = mapData.content.GetEvent(eventStack.Last().id);
            // An event that repeats on resume is popped first, because `ShowEvent` pushes it
            // again; this avoids a duplicate on the stack. Any other top event is treated as
            // finished.
            if (mapEvent != null && mapEvent.RepeatOnResume)
            {
                eventStack.RemoveAt(eventStack.Count - 1);
                ShowEvent(mapEvent, session, mapData, mapNode);
            }
            else
            {
                FinishNodeInteraction(session, mapData, mapNode);
            }
        }

        /// <summary>
        /// Repeats the defeat check after each completed interaction that reached the
        /// `MapEventDone` notification.
        /// </summary>
        private void OnMapEventDone(object o, MapEventDone ev)
        {
            SessionRuntime.instance.DefeatCheck();
        }

        /// <summary>
        /// The sequence's id is already on top of the stack from `ShowEvent`. With progress set as
        /// below, the increment in `FinishNodeInteraction` lands on step 0, so the first step is
        /// shown from there.
        /// </summary>
        public void HandleMapEvent(EventSequence mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            var evc = session.eventContext;
            var eventStack = evc.eventStack;
            var eventStackItem = eventStack.Last();
            eventStackItem.progress = -1; // until last event finished
            eventStack[eventStack.Count - 1] = eventStackItem;
            FinishNodeInteraction(session, mapData, mapNode);
        }

        /// <summary>
        /// Applies a choice's costs to the session. An `all` entry subtracts the current amount,
        /// zeroing the resource; for example, 7 food gives a change of -7. Other entries pass
        /// `amount` through unchanged, so its sign comes from the data. Null costs do nothing.
        /// </summary>
        public static void ProcessResourceCosts(GameSession session, ResourceRecord[] cost)
        {
            if (cost == null)
                return;
            
            foreach (var payment in cost)
            {
                if (payment.all)
                {
                    session.resources.ChangeResoruceBy(payment.resource, -session.resources.GetResourceValue(payment.resource));
                }
                else
                {
                    session.resources.ChangeResoruceBy(payment.resource, payment.amount);
                }
            }
        }
        
        /// <summary>
        /// Finds a heading for an event that has none by walking down the stack from the item below
        /// the current one. For a stack [A, B, C], it checks B and then A. In root mode, a
        /// candidate must be the bottom item, or a non-substep event with at least one tag. Returns
        /// null when nothing qualifies.
        /// </summary>
        private String FallbackEventHeader(GameSession session, LoadedMapData mapData, bool root=false)
        {
            String header = null;
            var evc = session.eventContext;
            var eventStack = evc.eventStack;
            for (int i = eventStack.Count - 2; i >= 0; i--)
            {
                var sid = eventStack[i].id;
                var sev = mapData.content.GetEvent(sid);
                if (sev != null && (!root || (i <= 0 || !sev.substep && sev.tags?.Length > 0)) && sev.shortDescription != null)
                {
                    header = sev.shortDescription.GetLocalizedString();
                    break;
                }
            }

            return header;
        }
        
        public void ShowEventText(MapEventData mapEvent, GameSession session, LoadedMapData mapData, ResourceManager resources, bool isInfoMode, ChoiceEventDisplay.ChoiceHandler handleChoice = null, Sprite image = null, bool autoClose = true)
        {
            string heading = null;
            if (mapEvent?.shortDescription != null)
            {
                // The `ev/header` description works as a placeholder that means "use the enclosing
                // event's heading", so root-mode fallback is used instead of the text itself.
                if (mapEvent.shortDescription.ID == "ev/header")
                {
                    heading = FallbackEventHeader(session, mapData, root: true);
                }
                else
                {
                    heading = mapEvent.shortDescription.GetLocalizedString();
                }
            }
            else
            {
                heading = FallbackEventHeader(session, mapData);
            }
            // The body is always empty here; the display receives the whole event for the rest of
            // its content.
            eventDisplay.Show(heading, "", mapEvent, resources, isInfoMode, handleChoice, image, autoClose);
        }

        /// <summary>
        /// Default handler. If `PrepareChoices` returns non-null, the event is shown as a choice
        /// dialog; otherwise it is plain text that ends the interaction when dismissed.
        /// </summary>
        public void HandleMapEvent(MapEventData mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            if (mapEvent.PrepareChoices(session) != null)
            {
                this.ShowEventText(mapEvent, session, mapData, resources, isInfoMode: false, handleChoice: (choice) =>
                {
                    // The session is fetched again when the choice is made, rather than using the
                    // one captured when the dialog opened.
                    var session = Profile.GetSession();
                    ProcessResourceCosts(session, choice.resourceCost);
                    // timecost
                    session.time.AddTime(choice.timeCost);
                    MapEventData action = choice.GetResultingAction(session);
                    MapStatCheckBranch statCheckBranch = choice as MapStatCheckBranch;
                    if (statCheckBranch != null && statCheckBranch.statCheck != null)
                    {
                        bool won = false;
                        // The check counts as passed when the resolved action is the success
                        // branch's action; this decides which coin, and which sound, is used.
                        if (action == statCheckBranch.success?.action)
                        {
                            won = true;
                        }

                        var coin = Instantiate(won ? coinGoodPrefab : coinBadPrefab, Vector3.zero, Quaternion.identity,
                            eventDisplay.transform);
                        var coinAudio = won ? coinGoodAudio : coinBadAudio;

                        // anchor the coin to the bottom centre of the event display
                        var coinTransform = coin.transform as RectTransform;
                        var anchor = new Vector2(0.5f, 0f);
                        coinTransform.anchorMax = anchor;
                        coinTransform.anchorMin = anchor;
                        coinTransform.anchoredPosition = Vector2.zero;

                        var gleam = coin.GetComponentInChildren<BasicAnimation>();

                        // The dialog's content is cleared and its text hidden while the coin
                        // plays, but the dialog stays open until the delayed close.
                        eventDisplay.Wipe();
                        eventDisplay.textContainer.SetActive(false);
                        MusicHandler.currentHandler.PlayAudio(coinThrowAudio, 1f, 1f, 1f, true, false, false, false, 0.1f, 0);
                        // Continues only when the coin's gleam animation reports completion. It
                        // plays the result sound, then after 0.7 s closes the dialog and shows the
                        // resulting action. The coin is destroyed at 0.8 s, after that hand-off.
                        gleam.onAnimationDone.AddListener(() =>
                        {
                            MusicHandler.currentHandler.PlayAudio(coinAudio, 1f, 1f, 1f, true, false, false, false,
                                0.1f, 0);
                            Util.RunAfter(this, 0.7f, () =>
                            {
                                eventDisplay.Close();
                                ShowEvent(action, session, mapData, mapNode);
                            }
                            
                            );
                            Destroy(coin, 0.8f);
                        });
                    }
                    else
                    {
                        // The dialog is opened with `autoClose` false in choice mode, so it is
                        // closed explicitly before the next event is shown.
                        eventDisplay.Close();
                        ShowEvent(action, session, mapData, mapNode);
                    }
                }, null, false);
            }
            else
            {
                // Informational mode: dismissing the text ends the interaction, and the dialog
                // closes itself.
                ShowEventText(mapEvent, session, mapData, resources, isInfoMode: true, handleChoice: (a) =>
                {
                    FinishNodeInteraction(session, mapData, mapNode);
                }, null, true);
            }
        }

        /// <summary>
        /// Picks a combat background id. An explicit background on the event wins; otherwise the
        /// result is chosen from background tags matched against the stack's events and the map
        /// point.
        /// </summary>
        private string ChooseCombatBackground(MapCombatEvent combatEvent, GameSession session, MapState.Node node, LoadedMapData mapData)
        {
            if (!string.IsNullOrEmpty(combatEvent.background))
                return combatEvent.background;
            List<string> tags = new List<string>();
            foreach (var item in session.eventContext.eventStack)
            {
                var ev = mapData.content.GetEvent(item.id);
                if (ev != null && ev.tags != null)
                {
                    foreach (var tag in ev.tags)
                    {
                        tags.Add(tag);
                    }
                }
            }

            // The point is looked up by `pointId` only, and a null node contributes no point tags.
            XmlMapPointDesc pointDesc = node == null ? null : mapData.baseMapData.PointDict.GetValueOrDefault(node.pointId);
            if (pointDesc?.possibleTags != null)
            {
                tags.AddRange(pointDesc.possibleTags);
            }
            if (pointDesc?.otherTags != null)
            {
                tags.AddRange(pointDesc?.otherTags.PlainTags);
            }
            
            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;
            int bestMatchValue = 0;
            List<BackgroundConfig> results = new List<BackgroundConfig>();
            // Backgrounds tagged `bgspecial` are never chosen. Among the rest, only those with the
            // highest match count survive. For example, with counts 1, 2 and 2, the last two tie
            // and one is picked at random. Since the best count starts at 0, when nothing matches,
            // every non-special background is a candidate.
            foreach (var bg in combatData.backgrounds.items)
            {
                if (bg.tags.ContainsAny("bgspecial"))
                {
                    continue;
                }
                var matchValue = bg.tags.CountMatches(tags);
                if (matchValue > bestMatchValue)
                {
                    bestMatchValue = matchValue;
                    results.Clear();
                    results.Add(bg);
                }
                else if (matchValue == bestMatchValue)
                {
                    results.Add(bg);
                }
            }

            return results.RandomElement()?.id;
        }

        /// <summary>
        /// Builds the combat setup, then either loads the combat scene or, when combats are
        /// disabled, records an immediate win.
        /// </summary>
        public void HandleMapEvent(MapCombatEvent mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            CombatSetup.SetupConfig setupConfig = new CombatSetup.SetupConfig
            {
                notEmpty = true,
                background = ChooseCombatBackground(mapEvent, session, mapNode, mapData)
            };

            int currentDifficulty = session.currentDifficulty;
            // Difficulty is relative to the session's current difficulty; for example, 3 with a
            // relative difficulty of -1 gives 2.
            int difficulty = currentDifficulty + mapEvent.relativeDifficulty;
            var lst = mapData.content.GetEncounters(mapEvent.Categories, difficulty, session.recentEncounters);
            if (lst.Count > 0)
            {
                // The integer `Random.Range` excludes its upper bound, so the index runs from 0 to
                // `Count - 1`.
                int index = UnityEngine.Random.Range(0, lst.Count);
                setupConfig.encounter = lst[index];
                session.recentEncounters.Enqueue(setupConfig.encounter);
                // Only the five most recent encounters are kept; this history is passed to
                // `GetEncounters` on later picks.
                while (session.recentEncounters.Count > 5)
                {
                    session.recentEncounters.Dequeue();
                }
            }

            Debug.Log($"Chose combat event '{setupConfig.encounter}' difficulty:{difficulty}={currentDifficulty}+{mapEvent.relativeDifficulty} candidates{lst.Count}");
            // With no candidates, the encounter is left unset and the combat is still started.
            if (lst.Count == 0)
            {
                Debug.LogWarning($"Failed to choose encounter, difficulty:{difficulty}={currentDifficulty}+{mapEvent.relativeDifficulty}");
            }
            setupConfig.modifiers = mapEvent.encounterModifier;
            setupConfig.onlyEnemies = true;
            // Runs with the combat instance and wires how the battle ends and returns to the map.
            setupConfig.setupCallback = (combat) =>
            {
                CombatSetup setup = ((UiCombatRun)combat).io.GetComponent<CombatSetup>();
                combat.events.AddListener<CombatEndedEvent>((object o, CombatEndedEvent e) =>
                    {
                        Debug.Log("combat ended");
                        // The result is synced to the session, then stored in the static
                        // `MapSetup.InitConfig`, so the map scene can pick it up after the switch.
                        setup.SyncCombatResultToSession(session, e.runner, e.result);
                        MapSetup.InitConfig.notEmpty = true;
                        MapSetup.InitConfig.combatEvent = mapEvent;
                        MapSetup.InitConfig.combatResult = e.result;
                        // Returns to the map after 3.5 s. Autosave, stopped before the combat
                        // scene loaded, is re-enabled only for a valid current session.
                        Util.RunAfter(SingletonTemplate<SceneSwitcher>.instance, 3.5f, () =>
                        {
                            SingletonTemplate<SceneSwitcher>.instance.SwitchScene(SceneSwitcher.MAP_SCENE, true, true);
                            ProfileData data = Profile.GetData();
                            if (data.ValidSessionIndex(data.CurrentSessionIndex))
                            {
                                SingletonTemplate<SaveProcessor>.instance.EnableAutosave();
                            }
                        });
                    });

                // add unused team slots to combat
                combat.events.AddListener<CombatMaybeEnded>((object o, CombatMaybeEnded e) =>
                {
                    // Reinforcement happens only when the player side is empty.
                    if (combat.UnitsAtSide(combat.PLAYER_SIDE) != 0)
                        return;
                    // add more units if team not fully on battlefield
                    int rolePosition = 0;
                    // Team members already in `removedUnits` are skipped. Up to four new units are
                    // added, with role positions 0 to 3 in team order.
                    foreach (var unit in session.teamMembers)
                    {
                        if (combat.removedUnits.Exists(u => u?.config.id == unit.combatID))
                            continue;
                        if (setup.AddUnitFromSession(unit) != null)
                        {
                            unit.teamRole = PlayerCharacter.TeamRole.Party;
                            unit.rolePosition = rolePosition;
                            rolePosition++;
                            if (rolePosition >= 4)
                                break;
                        }
                    }

                    // If anyone was added, the possible end of the combat is cancelled so the
                    // battle continues.
                    if (rolePosition > 0)
                    {
                        // cancel this win event if new unit were added
                        e.Cancel();
                    }
                });

                // apply session changes on combat event completion, not just mission complete
                SessionRuntime.instance.SyncToSession();
                setup.InitFromSession(session);
            };
            
            CombatSetup.nextConfig = setupConfig;
            // Autosave is stopped before switching scenes, and map input is disabled early so the
            // map cannot react during the transition.
            if (!SessionRuntime.instance.disableCombats)
            {
                SingletonTemplate<SaveProcessor>.instance.StopAutosave();
                SingletonTemplate<SceneSwitcher>.instance.SwitchScene(SceneSwitcher.COMBAT_SCENE, true);
                SceneSingleton<MapUI>.instance?.GetComponent<SimpleMenu>()?.EarlyDisableInput();
            }
            else
            {
                // Without combat scenes, a win result is built and processed at once, skipping the
                // scene round trip.
                MapSetup.Config config = new MapSetup.Config();
                config.combatResult = new CombatRunner.CombatResult()
                {
                    type = CombatRunner.CombatResultType.Win,
                };
                config.combatEvent = mapEvent;
                ProcessCombatResult(session, Profile.GetSaveSlot(), mapData, config);
            }

        }

        /// <summary>
        /// Applies a finished combat to the map. The node comes from the current map position, not
        /// from a caller, and the dead are removed before the outcome is handled.
        /// </summary>
        public void ProcessCombatResult(GameSession session, SaveSlot activeSaveSlot, LoadedMapData mapData, MapSetup.Config config)
        {
            if (config.combatEvent != null)
            {
                MapState.Node node = session.mapState.nodes.GetValueOrDefault(session.currentMapPosition);
                SessionRuntime.instance.RemoveDead(session);
                if (config.combatResult.type == CombatRunner.CombatResultType.Win)
                {
                    // After a win, the flow continues with the event's after-victory event if it
                    // has one; otherwise the interaction ends.
                    Util.VoidCallback onFinish = null;
                    if (!String.IsNullOrEmpty(config.combatEvent.afterVictoryEventId))
                    {
                        onFinish = () =>
                        {
                            ShowEvent(config.combatEvent.afterVictoryEventId, session, mapData, node);
                        };
                    }
                    else
                    {
                        onFinish = () =>
                        {
                            FinishNodeInteraction(session, mapData, node);
                        };
                    }
                    IRandomGenerator random = new UnityRandomGenerator();
                    ObserverEngineScene.SendEvent<MapCombatFinished>(this, new MapCombatFinished()
                    {
                        config = config
                    });
                    
                    // A 50% roll to schedule a `combat` conversation.
                    if (random.ChancePercent(50))
                    {
                        AttemptScheduleConversation("combat", Profile.GetSession(), SingletonTemplate<GameData>.instance.mapData);
                    }

                    // Reward routing. When no reward group is set, extra rewards exist and
                    // `delayRewards` is on, the extras are saved to `session.extraRewards` and no
                    // window opens. In any other case, extra rewards force the reward window,
                    // passed in alongside the group's rewards.
                    bool customReward = !String.IsNullOrEmpty(config.combatEvent.victoryRewardGroupId);
                    var extra = config.combatResult.extraRewards;
                    bool extraRewardsHere = (extra != null) && extra.Count > 0;
                    if (!customReward && extraRewardsHere &&
                        config.combatEvent.delayRewards)
                    {
                        session.extraRewards.AddRange(extra);
                        extra = null;
                    }
                    else
                    {
                        // `customReward` is already true when a group is set, so this only adds
                        // the case of extras without a group.
                        customReward |= extraRewardsHere;
                    }

                    if (customReward)
                    {
                        mapRewardDisplay.Show(config.combatEvent.victoryHeader, config.combatEvent.victoryText,
                            RewardGenerator.GenerateRewardsRandomScore(
                                mapData.content.GetPossibleRewards(config.combatEvent.victoryRewardGroupId),
                                random.Range(config.combatEvent.rewardScoreMin, config.combatEvent.rewardScoreMax),
                                session, activeSaveSlot, mapData, SingletonTemplate<GameData>.instance.combatData,
                                extra
                            ),
                            resources, mapData, onFinish);
                    }
                    else // nothing to show, don't influence events that are still active
                    {
                        onFinish?.Invoke();
                    }
                }
                else if (config.combatResult.type == CombatRunner.CombatResultType.Escape)
                {
                    // Escaping ends the interaction without marking the node completed, so it can
                    // be tried again.
                    FinishNodeInteraction(session, mapData, node, markCompleted: false);
                }
                else if (config.combatResult.type == CombatRunner.CombatResultType.Loose)
                {
                    // Defeat unwinds with the `root` target, which disables sequence advancement
                    // unless an item with that id is reached.
                    FinishNodeInteraction(session, mapData, node, markCompleted: true, upTo: "root");
                    // reset music
                    MusicHolder.instance.SetSoundtrackGroup("empty");
                }
                else
                {
                    FinishNodeInteraction(session, mapData, node);
                }
            }
        }

        /// <summary>
        /// Picks one outcome by weight. A null action on that outcome ends the interaction through
        /// `ShowEvent`.
        /// </summary>
        public void HandleMapEvent(RandomizedMapEvent mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            var result = Util.GetRandomWeightedIndex(mapEvent.GetEventProbabilities());
            ShowEvent(mapEvent.outcomes[result].action, session, mapData, mapNode);
        }

        /// <summary>
        /// Redirects to another event by id. The redirect is shown above this one on the stack, and
        /// finishing it unwinds both.
        /// </summary>
        public void HandleMapEvent(MapRefEvent mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            var refEvent = mapData.content.GetEvent(mapEvent.refID);

            if (refEvent == null)
            {
                Debug.LogWarning($"Missing event '{mapEvent.refID}'");
                FinishNodeInteraction(session, mapData, mapNode);
                return;
            }
            
            // The target's condition is checked only when the reference asks for it. A failed or
            // errored evaluation counts as false and ends the interaction.
            if (refEvent.condition != null && mapEvent.checkCondition)
            {
                bool logDependencies = true;
                var evalContext = SessionRuntime.instance.ExpressionContext;
                if (!refEvent.condition.EvalBool(evalContext, errorValue: false, logDependencies))
                {
                    FinishNodeInteraction(session, mapData, mapNode);
                    return;
                }
            }
            
            ShowEvent(mapEvent.refID, session, mapData, mapNode);

        }

        public void HandleMapEvent(ChangePartyHealth ev, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            // Without an explicit target on the event, the whole party is affected.
            List<PlayerCharacter> charList = GameSessionActions.GetPlayerCharacterGroup(session, new Reward() { target = ev.target }, Reward.RewardTarget.Party);
            foreach (PlayerCharacter item in charList)
            {
                item.ChangeHealth(SessionRuntime.instance, ev.value, ev.isPercentageValue, ev.canKill);
            }
            FinishNodeInteraction(session, mapData, mapNode);
        }

        /// <summary>
        /// Grants resources, then shows them in the reward window or applies them silently.
        /// </summary>
        public void HandleMapEvent(ResourceAcquisition ev, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            String header = "Resources Gained";
            String body = "";
            var rewards = RewardGenerator.RollMapRewardProbabilities(ev.awardResources);
            
            // Only the None and Any modes take the stored extra rewards, which emptying the
            // session's list consumes; other modes leave them stored.
            if (ev.rewardMode == ResourceAcquisition.RewardMode.None || ev.rewardMode == ResourceAcquisition.RewardMode.Any)
            {
                rewards.AddRange(session.extraRewards);
                session.extraRewards.Clear();
            }

            if (ev.shortDescription != null)
            {
                // `ev/header` again means "use the enclosing event's heading".
                if (ev.shortDescription.id_raw == "ev/header")
                {
                    header = this.FallbackEventHeader(session: session, mapData: mapData, root: true);
                }
                else
                {
                    header = ev.shortDescription.GetLocalizedString();
                }
            }
            
            body = ev.longDescription?.GetLocalizedString() ?? "";
            if (!String.IsNullOrEmpty(body))
            {
                body += "\n";
            }
            else
            {
                // With no long description, a generic line is chosen from the resource keys. Food
                // or fuel takes precedence over the inspiration keys; if neither kind is present,
                // the body stays empty.
                bool food = false, inspiration = false;
                foreach (var award in ev.awardResources)
                {
                    switch (award.resource)
                    {
                        case "food":
                        case "fuel":
                            food = true;
                            break;
                        case "fixedStatIncrease":
                        case "statIncrease":
                        case "inspirationNoScale":
                            inspiration = true;
                            break;
                    }
                }

                if (food)
                {
                    body = "You found some resources.";
                }
                else if (inspiration)
                {
                    body = "Team gained some inspiration.";
                }
            }
            
            var rewardsFinal = RewardGenerator.FinalizeRewardList(rewards, session, Profile.GetSaveSlot(), mapData, SingletonTemplate<GameData>.instance.combatData);
            // Silent rewards are applied without UI and the interaction ends immediately;
            // otherwise it ends when the window closes.
            if (ev.silent)
            {
                mapRewardDisplay.ProcessRewards(rewardsFinal);
                FinishNodeInteraction(session, mapData, mapNode);
            }
            else
            {
                mapRewardDisplay.Show(header, body, rewardsFinal,
                    resources, mapData, onFinish: () => { FinishNodeInteraction(session, mapData, mapNode); },
                    ev, ev.rewardMode);
            }
        }

        /// <summary>
        /// The interaction is finished before the safehouse opens, so the node is finalized first.
        /// </summary>
        public void HandleMapEvent(MapShelter ev, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            FinishNodeInteraction(session, mapData, mapNode);
            SceneSingleton<MapUI>.instance.SwitchToSafeHouse();
            SceneSingleton<MapUI>.instance.safehouseDisplay.Show("After the long day, a desperate hunger invites the team to prepare a meal from whatever food they have salvaged.", ev, SessionRuntime.instance, mapData);
        }

        public void HandleMapEvent(MapRandomizedRewardAcquisition ev, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            // Stored extra rewards are passed into the generation, then cleared, so they are
            // granted only once.
            IRandomGenerator random = new UnityRandomGenerator();
            var saveSlot = Profile.GetSaveSlot();
            var generated = RewardGenerator.GenerateRewardsRandomScore(
                    mapData.content.GetPossibleRewards(ev.rewardGroupId),
                    random.Range(ev.rewardScoreMin, ev.rewardScoreMax),
                    session, saveSlot, mapData, SingletonTemplate<GameData>.instance.combatData,
                    session.extraRewards);
            session.extraRewards.Clear();

            if (ev.silent)
            {
                mapRewardDisplay.ProcessRewards(generated);
                FinishNodeInteraction(session, mapData, mapNode);
            }
            else
            {
                mapRewardDisplay.Show(ev.shortDescription?.GetLocalizedString(), ev.longDescription?.GetLocalizedString(), generated, resources,
                    mapData, onFinish: () => { FinishNodeInteraction(session, mapData, mapNode); });
            }
        }

        /// <summary>
        /// Recruits a character. Meta progress is raised by 3 as soon as a member is chosen, even
        /// in the paths that add the member only later.
        /// </summary>
        public void HandleMapEvent(GetTeamMember mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            var teamMember = mapEvent.ChooseTeamMember(session);
            if (teamMember == null)
            {
                FinishNodeInteraction(session, mapData, mapNode);
                return;
            }

            // The chosen id is stored on the event object itself.
            mapEvent.tmpPersonID = teamMember;

            Sprite p1BigPortrait = null;
            var unitConfig = SingletonTemplate<GameData>.instance.combatData.units.ItemById(teamMember);
            p1BigPortrait = SceneSingleton<ResourceManager>.instance.GetBigPortrait(unitConfig);
            
            var session1 = SessionRuntime.instance;
            session1.IncreaseCharacterMetaProgress(teamMember, 3);

            string initialEvent = unitConfig.lore?.initialEvent;
            MapEventData initialEventData = mapData.content.GetEvent(initialEvent);
            // A non-custom recruit with a lore introduction joins at once, and that introduction
            // event then drives the rest of the flow.
            if (initialEventData != null && !mapEvent.custom)
            {
                session1.AddTeamMember(teamMember);
                ShowEvent(initialEventData, session, mapData, mapNode);
                return;
            }
            else if (mapEvent.longDescription != null || mapEvent.shortDescription != null)
            {
                // With text to show, the member joins only when the dialog is dismissed, with the
                // big portrait displayed.
                ShowEventText(mapEvent, session, mapData, resources, isInfoMode: true, handleChoice: (a) =>
                {
                    session1.AddTeamMember(teamMember);
                    FinishNodeInteraction(session, mapData, mapNode);
                }, p1BigPortrait);
                return;
            }
            else
            {
                session1.AddTeamMember(teamMember);
                FinishNodeInteraction(session, mapData, mapNode);
            }
        }

        /// <summary>
        /// Moves the campaign to the next node chosen through `exitNumber`, clearing the loaded-map
        /// markers first.
        /// </summary>
        public void HandleMapEvent(LoadNextMap mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            session.lastInitializedMap = "-1";
            UnityRandomGenerator random = new UnityRandomGenerator();
            session.loadedMapName = "";
            session.campaignNode = session.GameRules.NextCampaignNode(session.campaignNode, mapEvent.exitNumber, random);
            // With no next campaign node, the side-ending game over runs and the node interaction
            // is not finished.
            if (session.campaignNode == null)
            {
                SceneSingleton<MapUI>.instance.journalScroller.RunGameOverSequence(JournalScroller.GameOverResult.SideEnding);
                return;
            }
            else
            {
                SingletonTemplate<SceneSwitcher>.instance.SwitchScene(SceneSwitcher.MAP_SCENE, true);
                SceneSingleton<MapUI>.instance?.GetComponent<SimpleMenu>()?.EarlyDisableInput();
            }
            // `sceneTransition` suppresses conversations while the map scene is being replaced.
            FinishNodeInteraction(session, mapData, mapNode, sceneTransition:true);
        }

        /// <summary>
        /// Opens a prefab window by name, in the bottom or standard popup area. The interaction
        /// ends when the window closes, or at once if the prefab is not found.
        /// </summary>
        public void HandleMapEvent(MapCustomWindow mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            var ui = SceneSingleton<MapUI>.instance;
            var simpleMenu = SceneSingleton<ResourceManager>.instance.GetPrefabt<SimpleMenu>(mapEvent.prefab);
            if (simpleMenu != null)
            {
                var area = mapEvent.bottom ? ui.popupAreaBottom : ui.popupArea; 
                var menu = GameObject.Instantiate(simpleMenu, area);
                menu.OnClose.AddListener(() =>
                {
                    FinishNodeInteraction(session, mapData, mapNode);
                });
                menu.Open();
            }
            else
            {
                Debug.LogWarning("Window '"+mapEvent.prefab+"' not found");
                FinishNodeInteraction(session, mapData, mapNode);
            }
        }
        
        /// <summary>
        /// Journals only transitions between zero and non-zero emotion values; changes from one
        /// non-zero value to another are not logged.
        /// </summary>
        private void OnCharacterEmotionChange(object o, ConversationEngine.EmotionChangeEvent ev)
        {
            var gameData = SingletonTemplate<GameData>.instance;
            var unitConfig = gameData.combatData.units.ItemById(ev.character.name);
            // The emotion name is localized through `emotions/{emotion}`, falling back to the raw
            // enum text. The character name falls back to `character.name` when no unit config is
            // found.
            string emotionText = LocalizedMessage.GetEntry(string.Format("emotions/{0}", ev.changeRecord.emotion))?.GetLocalizedString() ?? ev.changeRecord.emotion.ToString();
            if (ev.changeRecord.newValue != 0 && ev.changeRecord.oldValue == 0)
            {
                var message =
                    new StoryJournal.JournalLogRecord(
                        conversationDisplay.emotionStartedMessage.GetLocalizedString(unitConfig?.NameWithFallback ?? ev.character.name, emotionText),
                        StoryJournal.JournalEntryType.EmotionChange, StoryJournal.JournalEventTag.None);
                Profile.getInstance().activeSession.storyJournal.AddLogRecord(message);
            }
            else if (ev.changeRecord.newValue == 0 && ev.changeRecord.oldValue != 0)
            {
                var message = new StoryJournal.JournalLogRecord(
                    conversationDisplay.emotionStoppedMessage.GetLocalizedString(unitConfig?.NameWithFallback ?? ev.character.name, emotionText),
                    StoryJournal.JournalEntryType.EmotionChange, StoryJournal.JournalEventTag.None);
                Profile.getInstance().activeSession.storyJournal.AddLogRecord(message);
            }
        }

        /// <summary>
        /// Without an explicit target, the character last involved in the event is chosen. Health
        /// is changed by -100 as a percentage, with killing allowed.
        /// </summary>
        public void HandleMapEvent(KillPartyMemberEvent mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            var charList = GameSessionActions.GetPlayerCharacterGroup(session, new Reward()
            {
                target = mapEvent.target
            }, Reward.RewardTarget.EventLastCharacter);
            foreach (var c in charList)
            {
                c.ChangeHealth(SessionRuntime.instance, -100, true, true);
            }

            FinishNodeInteraction(session, mapData, mapNode);
        }

        /// <summary>
        /// Applies only the first choice's side effects, with no dialog, then ends the interaction.
        /// </summary>
        public void HandleMapEvent(HiddenEffects mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            if (mapEvent.choices != null && mapEvent.choices.Length >= 1)
            {
                ChoiceEventDisplay.ProcessChoiceSideffects(session, mapEvent.choices[0]);
            }
            FinishNodeInteraction(session, mapData, mapNode);
        }

        /// <summary>
        /// Unwinds the stack up to and including the event `refID`, popping everything above it
        /// without advancing sequences. Items below it can then continue their sequences.
        /// </summary>
        public void HandleMapEvent(MapStopEvent mapEvent, GameSession session, LoadedMapData mapData, MapState.Node mapNode)
        {
            FinishNodeInteraction(session, mapData, mapNode, upTo: mapEvent.refID);
        }

    }
}
