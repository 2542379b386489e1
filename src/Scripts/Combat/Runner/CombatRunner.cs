/*
 * Runs a turn-based combat on a discrete tick timeline, with a second realtime clock for
 * animations. Pending work is stored as TimelineEvent objects in four places: a sorted tick
 * timeline, a queue for the current tick, a realtime queue and a map of events waiting on
 * animation handles. TryProcessTickAndAdvance and ProcessAnimationEvents drain these places. A
 * UnitTurn event becomes the active turn and starts an AI or interactive turn coroutine; that
 * coroutine calls DoMove, which resolves targets, computes delays and starts the ability handler
 * coroutine, and FinishTurn puts the same turn event back on the timeline after the unit's
 * tickWait. Damage, healing, death and status effects go through helper methods that send events
 * on the shared ObserverEngine, and the constructor's listeners recompute targeting counts after
 * them. Reset must be called before use because it creates the collections, and FinishSetup
 * applies the configured systems once.
 */
using DG.Tweening;
using Rewired.UI.ControlMapper;
using Rewired.Utils.Platforms.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NorviVan
{
    public class CombatRunner
    {
        /// <summary>
        /// Generator for gameplay rolls such as escape chance and target picking; MakeInfoRunner
        /// replaces it with previewRandom.
        /// </summary>
        public IRandomGenerator random = new UnityRandomGenerator();

        /// <summary>
        /// Put into read-only expression contexts by ExpressionContext, so that target checks and
        /// previews draw from this generator instead of random.
        /// </summary>
        public PreviewRandom previewRandom = new PreviewRandom();
        /// <summary>
        /// Returns the same object as random; SpawnUnitImpl uses it to pick a visual variant.
        /// </summary>
        public IRandomGenerator uiRandom { get => random; }
        /// <summary>
        /// Set to true by StartCombat and to false by EndWithResult.
        /// </summary>
        public bool run;

        public List<CombatUnit> units;
        /// <summary>
        /// Created by Reset with an empty config on the player side and never added to units;
        /// DamageUnit and HealUnit ignore it, and StepCoroutine keeps running coroutines whose user
        /// is this unit even though that user is not alive.
        /// </summary>
        public CombatUnit placeholderUnit;
        /// <summary>
        /// RemoveUnit appends each unit it takes off the field; only Reset empties this list.
        /// </summary>
        public List<CombatUnit> removedUnits;
        /// <summary>
        /// Systems recorded by AddSystem; ApplySystemsToUnit walks this list to give the matching
        /// status effects to each unit that joins after setup.
        /// </summary>
        public List<CombatData.CombatSystem> systemConfigs;
        /// <summary>
        /// Ids that FinishSetup skips when it reads data.systems; systems passed straight to
        /// AddSystem or loaded through LoadEncounter are not checked against it.
        /// </summary>
        public HashSet<string> systemBlocklist;
        /// <summary>
        /// Holder for the status effects of Global systems, which AddSystem adds here with no unit.
        /// </summary>
        public RegisteredCallbacks globalSystems;

        public CombatData data;
        public CombatField field;

        /// <summary>
        /// Scheduled turns and coroutines waiting for a tick. Each key carries a tick plus a
        /// counter value from timelineCounter, which keeps keys unique; TryProcessTickAndAdvance
        /// only takes the first entry and only when its tick equals currentTick.
        /// </summary>
        SortedDictionary<TimelineMoment, TimelineEvent> timeline;
        public SortedDictionary<TimelineMoment, TimelineEvent> Timeline => timeline;
        /// <summary>
        /// Coroutines that yielded AnimationsDone; within a tick they are handled before the
        /// timeline entries of that tick.
        /// </summary>
        Queue<TimelineEvent> currentTickQueue;
        /// <summary>
        /// Coroutines waiting a span of realtime, keyed by due time on the time clock plus a
        /// counter.
        /// </summary>
        SortedDictionary<RealtimeMoment, TimelineEvent> animationEvents;
        /// <summary>
        /// Coroutines waiting on an animation handle; a handle can hold only one waiter, because
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        protected Dictionary<CombatAnimationHandle, TimelineEvent> waitForAnimationEvents;

        public ObserverEngine events = new ObserverEngine(100);
        /// <summary>
        /// Becomes AMOUNT when the requested amount is the call's own ability amount, so that
        /// evaluation reads call.ability.amount indirectly.
        /// </summary>
        public readonly static Expression DEFAULT_AMOUNT = new Expression("call.ability.amount");
        /// <summary>
        /// The RunEffects overload passes this expression so that effects read whatever AMOUNT
        /// their context holds.
        /// </summary>
        public readonly static Expression AMOUNT_EXPR = new Expression("AMOUNT");


        int currentTick;
        public int CurrentTick => currentTick;
        /// <summary>
        /// Incremented for every timeline and animation key, so two events never share a key even
        /// at the same tick or time.
        /// </summary>
        long timelineCounter;
        /// <summary>
        /// Realtime clock, advanced only by ProcessAnimationEvents with a non-negative step.
        /// </summary>
        double time;
        public double CurrentAnimationTime => time;
        const int DEFAULT_TURN_DELAY = 10;

        /// <summary>
        /// Handler name DoMove falls back to when an ability names no handler or names one that is
        /// not registered; an empty string turns the fallback off.
        /// </summary>
        public string DEFAULT_ABILITY_HANDLER = "default";
        /// <summary>
        /// Ability handlers are coroutines: DoMove starts the returned enumerator through
        /// StartCombatCoroutine, and its yields decide where the coroutine waits.
        /// </summary>
        public delegate IEnumerator<AsyncFuncResult> AbilityHandler(AbilityInvocation use, CombatRunner runner);

        /// <summary>
        /// Gameplay handlers run synchronously from RunGameplayHandler and receive the evaluated
        /// amount and a name argument.
        /// </summary>
        public delegate void AbilityGameplayEffectHandler(AbilityInvocation use, CombatRunner runner, string name, long amount, CombatUnit target);
        Dictionary<string, AbilityHandler> abilityHandlers;
        Dictionary<string, AbilityGameplayEffectHandler> abilityGameplayHandlers;

        /// <summary>
        /// ProcessTimeLineEvent sets Starting, the turn coroutines move to WaitingMove, an in-turn
        /// DoMove sets DoingMove, the coroutine then sets MoveFinished, and FinishTurnInternal
        /// returns to None.
        /// </summary>
        public enum TurnState
        {
            None,
            Starting,
            WaitingMove,
            Constructed,
            DoingMove,
            MoveFinished,

        }

        /// <summary>
        /// EndBasedOnRemainingUnits yields Loose when the player side is empty and Win otherwise;
        /// TryEscape yields Escape.
        /// </summary>
        public enum CombatResultType
        {
            None,
            Win,
            Loose,
            Escape,
        }

        protected TurnState currentTurnProgress = TurnState.None;
        public TurnState TurnProgress => currentTurnProgress;

        /// <summary>
        /// The active turn's event, or null between turns; CurrentTurnEvent and UnitWithCurrentTurn
        /// read it, and FinishTurnInternal reschedules this same object.
        /// </summary>
        TimelineEvent nextTurnEvent;
        /// <summary>
        /// Timeline key of the active turn, set only when the turn came out of the timeline with
        /// its key; SwapTurns uses its tick.
        /// </summary>
        TimelineMoment nextTurnMoment;

        public TimelineEvent CurrentTurnEvent => nextTurnEvent;
        public TimelineMoment CurrentTurnMoment => nextTurnMoment;

        /// <summary>
        /// Set by StartCombat; Reset does not clear it.
        /// </summary>
        bool started;
        public bool Started => started;

        public CombatStats stats = new CombatStats();

        // Hacky way to cache instance of AI, instead of making new ones
        RandomAI sharedAi = new RandomAI();

        /// <summary>
        /// Master switch: ShouldUseAI returns true only when this is set and the unit has AI
        /// enabled or fullAI is set.
        /// </summary>
        public bool aiEnabled;

        public bool fullAI = false;

        /// <summary>
        /// Each side has a 2 by 2 grid of CELLS positions. PositionToColRow maps position p to x =
        /// p / 2, the depth checked against ROWS where 0 is the front, and y = p % 2, checked
        /// against COLS, so positions 0 and 1 form the front row and 2 and 3 the back.
        /// </summary>
        public const int ROWS = 2;
        public const int COLS = 2;
        public const int CELLS = 4;
        public const int playerSize = ROWS;
        public const int playerRows = COLS;

        /// <summary>
        /// ENEMY_SIDE is derived as 1 - PLAYER_SIDE; OneSideEmpty and EndBasedOnRemainingUnits use
        /// the literal sides 0 and 1.
        /// </summary>
        public readonly int PLAYER_SIDE = 0;
        public int ENEMY_SIDE => 1 - PLAYER_SIDE;

        /// <summary>
        /// Tick of the last SomethingInterestingHappened call, which turn starts, effects, gameplay
        /// handlers and visible status effects make.
        /// </summary>
        public int LastInterestingTick => lastInterestingTick;
        int lastInterestingTick = -1;

        public class CombatResult
        {
            public CombatResultType type;
            public List<Reward> extraRewards;
        }

        /// <summary>
        /// Handed out in CombatEndedEvent; Reset replaces it.
        /// </summary>
        public CombatResult currentResult = new CombatResult();
        /// <summary>
        /// EndWithResult puts this same list object into currentResult; it is not copied.
        /// </summary>
        public List<Reward> extraRewards = new List<Reward>();

        /// <summary>
        /// Only handler tables, listeners and globalSystems are created here; the units, field and
        /// event collections come from Reset, so Reset must run before units are added or ticks
        /// processed.
        /// </summary>
        public CombatRunner()
        {
            abilityHandlers = new Dictionary<string, AbilityHandler>();
            abilityGameplayHandlers = new Dictionary<string, AbilityGameplayEffectHandler>();

            // Turn ends and starts, ticks and deaths all change who is targeting whom, so each of
            // them recomputes the targeting status counts.
            events.AddListener<TurnEndEvent>((o, ev) =>
           {
               RecalculateTargetingCounts();
           });
            events.AddListener<TurnStartEvent>((o, ev) =>
            {
                RecalculateTargetingCounts();
            });

            events.AddListener<TickEvent>((o, ev) =>
            {
                RecalculateTargetingCounts();
            });
            // Hooks each spawned unit's StatChanged so stat changes are re-sent as
            // UnitStatChangedEvent.
            events.AddListener<CombatUnitSpawnEvent>(UnitSpawnedListener);

            events.AddListener<UnitDiedEvent>((o, ev) =>
            {
                RecalculateTargetingCounts();
            });

            // Any field change makes every pending ability refresh its targets; the second
            // argument is passed to AddListener as given.
            events.AddListener<FieldChangeEvent>(FieldChangedListener, 200);
            globalSystems = new RegisteredCallbacks(null);
        }

        /// <summary>
        /// Builds a runner for previews: built-in handlers are registered and random is replaced by
        /// previewRandom, so rolls made through it do not use the gameplay generator. Reset is not
        /// called, so Reset has to run before units can be added.
        /// </summary>
        public static CombatRunner MakeInfoRunner(CombatData combatData)
        {
            var runner = new CombatRunner();
            CombatAbilityHandlers.RegisterAllBuiltinHandlers(runner);
            runner.random = runner.previewRandom;
            runner.data = combatData;
            return runner;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the name is already registered.
        /// </summary>
        public void AddAbilityHandler(string name, AbilityHandler handler)
        {
            abilityHandlers.Add(name, handler);
        }

        // Methods of o marked with TAttr (static ones if o is a Type), under the attribute's name or else the method's.
        IEnumerable<(string name, THandler handler)> GetHandlers<THandler, TAttr>(object o) where THandler : Delegate where TAttr : CallbackAttributeBase
        {
            // A Type argument means scan that class's static methods; any other object means scan
            // its instance methods and bind the delegates to that object. Public and non-public
            // methods are both included.
            var type = o as Type ?? o.GetType();
            var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | (o is Type ? System.Reflection.BindingFlags.Static : System.Reflection.BindingFlags.Instance);
            foreach (var m in type.GetMethods(flags))
            {
                var attr = (TAttr)Attribute.GetCustomAttribute(m, typeof(TAttr));
                // CreateDelegate throws if a marked method's signature does not match THandler.
                if (attr != null)
                    yield return (string.IsNullOrEmpty(attr.name) ? m.Name : attr.name, (THandler)(o is Type ? m.CreateDelegate(typeof(THandler)) : m.CreateDelegate(typeof(THandler), o)));
            }
        }

        /// <summary>
        /// Registers every handler found on o; a duplicate name throws partway through and leaves
        /// the earlier ones registered.
        /// </summary>
        public void AddAbilityHandlers(object o)
        {
            foreach (var (name, handler) in this.GetHandlers<AbilityHandler, AbilityHandlerAttribute>(o))
            {
                this.AddAbilityHandler(name, handler);
            }
        }

        public void AddAbilityGameplayHandler(string name, AbilityGameplayEffectHandler handler)
        {
            abilityGameplayHandlers.Add(name, handler);
        }

        /// <summary>
        /// Same as AddAbilityHandlers but for gameplay handlers, with the same rule on duplicate
        /// names.
        /// </summary>
        public void AddAbilityGameplayHandlers(object o)
        {
            foreach (var (name, handler) in this.GetHandlers<AbilityGameplayEffectHandler, AbilityGameplayHandlerAttribute>(o)) {
                AddAbilityGameplayHandler(name, handler);
            }
        }

        public bool HasAbilityHandler(string name)
        {
            return abilityHandlers.ContainsKey(name);
        }

        public bool HasGamemplayHandler(string name)
        {
            return abilityGameplayHandlers.ContainsKey(name);
        }

        // Advances time to the next tick and returns true
        // Or processes whatever is in current tick queue and returns false
        public bool TryProcessTickAndAdvance()
        {
            // Front-queue events run first: one call handles exactly one item and returns false,
            // so the tick cannot advance while the queue has entries.
            if (currentTickQueue.Count > 0)
            {
                var ev = currentTickQueue.Dequeue();
                ProcessTimeLineEvent(ev);
                return false;
            }
            // The timeline's first entry is taken only when it is due now. With currentTick 5, an
            // entry at tick 5 is removed and handled; if the first entry is at tick 7, the method
            // falls through and moves to tick 6.
            if (timeline.Count > 0)
            {
                var (key, ev) = timeline.First();
                if (key.tick == currentTick)
                {
                    timeline.Remove(key);
                    ProcessTimeLineEvent(ev, key);
                    return false;
                }
            }

            // Time moves by one tick per call even when the next entry is many ticks away; the
            // TickEvent listener then recomputes targeting counts.
            currentTick++;
            events.SendEvent(this, new TickEvent()
            {
                tick = currentTick
            });

            return true;
        }

        /// <summary>
        /// UnitsAtSide leaves out inanimate units here, so a side with only inanimate units counts
        /// as empty.
        /// </summary>
        public bool OneSideEmpty()
        {
            return (UnitsAtSide(0) == 0 || UnitsAtSide(1) == 0);
        }

        /// <summary>
        /// Ends the combat when either side has no animate units; if both sides are empty,
        /// playerUnits == 0 makes the result Loose.
        /// </summary>
        public bool EndBasedOnRemainingUnits()
        {
            var playerUnits = UnitsAtSide(0);
            var enemyUnits = UnitsAtSide(1);
            if (playerUnits == 0 || enemyUnits == 0)
            {
                CombatResultType result = playerUnits == 0 ? CombatResultType.Loose : CombatResultType.Win;
                EndWithResult(result);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops the run and sends CombatEndedEvent with currentResult; the timeline is left as it
        /// is.
        /// </summary>
        public void EndWithResult(CombatResultType result)
        {
            currentResult.type = result;
            currentResult.extraRewards = extraRewards;
            run = false;
            CombatEndedEvent ev = new();
            ev.result = currentResult;
            ev.runner = this;
            events.SendEvent(this, ev);
        }

        /// <summary>
        /// The base runner shows nothing; subclasses override this to display the message.
        /// </summary>
        public virtual void ShowToast(string message, bool blocking = false)
        {

        }

        /// <summary>
        /// A turn must be active, since the unit holding it supplies the agility; with no active
        /// turn unitWithTurn is null and reading its stats throws.
        /// </summary>
        public void TryEscape()
        {
            var unitWithTurn = UnitWithCurrentTurn();
            // Success chance is 25 plus agility percent, so agility 10 gives 35. A failed escape
            // still finishes the turn, which reschedules the unit after its tickWait.
            if (random.ChancePercent(25 + unitWithTurn.stats.agility))
            {
                Debug.Log("Escaping succeeded");
                EndWithResult(CombatResultType.Escape);
            }
            else
            {
                ShowToast("Escape failed");
                Debug.Log("Escape failed");
                FinishTurn(unitWithTurn);
            }
        }
        /// <summary>
        /// Flushes with t = -1 until ProcessAnimationEvents reports nothing left. It returns false
        /// when the step budget ran out first; ProcessAnimationEvents is called before maxSteps is
        /// checked, so even a budget of 0 gets one pass.
        /// </summary>
        public bool ProcessAllAnimationEvents(int maxSteps = 1000, bool includeTickQueue = true)
        {
            // Three passes that report work followed by one that reports none leave maxSteps at
            // 997, and the method returns true.
            while(ProcessAnimationEvents(-1, includeTickQueue) && maxSteps > 0)
            {
                maxSteps--;
            }

            return maxSteps > 0;
        }

        /// <summary>
        /// Runs the combat forward until some unit holds the turn, and returns true only in that
        /// case; false means the step budget ran out or the timeline emptied first.
        /// </summary>
        public bool ProcessUntilNextTurn(int maxSteps = 1000, bool skipCurrent = true)
        {
            // With a turn already active, draining the tick queue as well lets that turn's
            // coroutine continue, for example to finish the turn, before looking for the next one.
            if (skipCurrent && CurrentTurnEvent != null) { 
                if(!ProcessAllAnimationEvents(maxSteps))
                {
                    return false;
                }
            }

            // Later flushes leave the tick queue alone: an interactive turn waiting for input
            // re-queues itself on every step, and draining the queue would spend the whole budget
            // on it.
            if (!ProcessAllAnimationEvents(maxSteps, false))
            {
                return false;
            }

            // Each pass handles one queued item or moves one tick, until a UnitTurn event becomes
            // active.
            while (UnitWithCurrentTurn() == null && timeline.Count > 0 && maxSteps != 0)
            {
                TryProcessTickAndAdvance();
                if (!ProcessAllAnimationEvents(maxSteps, false))
                {
                    return false;
                }
                if (maxSteps > 0)
                {
                    maxSteps--;
                }
            }

            if (UnitWithCurrentTurn() != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles everything due at the current tick, moves exactly one tick forward, then flushes
        /// animations started by the new tick; returns false when any stage runs out of steps.
        /// </summary>
        public bool FullyProcessTick(int maxSteps = 1000)
        {
            var tick = currentTick;
            if (!ProcessAllAnimationEvents(maxSteps, true))
            {
                return false;
            }

            // TryProcessTickAndAdvance returns true only when it moved the tick, which ends the
            // loop; every other call handled one due event.
            while (currentTick == tick && !TryProcessTickAndAdvance() && maxSteps != 0)
            {
                if (!ProcessAllAnimationEvents(maxSteps, true))
                {
                    return false;
                }
                if (maxSteps > 0)
                {
                    maxSteps--;
                }
            }
            // A budget that reached 0 in the loop counts as failure even if the tick did advance.
            if (maxSteps <= 0) {
                return false;
            }

            // The TickEvent for the new tick may have queued work; it is flushed now so the caller
            // sees a settled state.
            if (!ProcessAllAnimationEvents(maxSteps, true)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each tick gets the full maxSteps budget of its own; the first failure stops the loop.
        /// </summary>
        public bool FullyProcessTicks(int ticks, int maxSteps = 1000)
        {
            for (int t = 0; t < ticks; t++)
            {
                if (!FullyProcessTick(maxSteps))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Does nothing and returns true when tick is not beyond currentTick.
        /// </summary>
        public bool FullyProcessTicksUntil(int tick, int maxSteps = 1000)
        {
            while (currentTick < tick) {
                if(!FullyProcessTick(maxSteps))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// With t &gt;= 0 the clock moves by t and only events that are due or finished run; with t
        /// &lt; 0 every realtime event and every animation wait runs regardless of time or IsDone.
        /// Returns true while realtime or animation waits remain, or after handling one tick-queue
        /// event when includeTickQueue is set.
        /// </summary>
        public bool ProcessAnimationEvents(double t, bool includeTickQueue = true)
        {
            // A negative t is a flush request and leaves the clock unchanged.
            if (t >= 0)
            {
                time += t;
            }

            // The first entry is the earliest due one, so the loop stops at the first entry not
            // yet due; entries added by the handled coroutines are seen in the same loop.
            while (animationEvents.Count > 0)
            {
                var (key, ev) = animationEvents.First();
                // Example: time 2.0 with entries due at 1.5 and 2.5 handles only the 1.5 entry; a
                // flush with t = -1 handles both.
                if (key.t <= time || t < 0)
                {
                    animationEvents.Remove(key);
                    ProcessTimeLineEvent(ev);
                }
                else
                {
                    break;
                }
            }

            // Handling a waiter can add new waiters to waitForAnimationEvents, and changing the
            // dictionary during foreach would throw; so each pass handles one waiter, breaks out,
            // removes it afterwards and starts a new pass.
            bool again = true;
            while (again)
            {
                animationsToRemove.Clear();
                again = false;
                foreach (var (anim, coroEv) in waitForAnimationEvents)
                {
                    if (anim.IsDone || t < 0)
                    {
                        ProcessTimeLineEvent(coroEv);
                        animationsToRemove.Add(anim);
                        again = true;
                        break;
                    }
                }
                // Removal happens after enumeration has ended, which is what makes changing the
                // dictionary here allowed.
                foreach (var anim in animationsToRemove)
                {
                    waitForAnimationEvents.Remove(anim);
                }
                animationsToRemove.Clear();
            }

            // Remaining realtime or animation waits count as work even when nothing ran in this
            // call.
            if (animationEvents.Count > 0 || waitForAnimationEvents.Count > 0)
            {
                return true;
            }

            // Only one tick-queue event per call, so callers loop on the return value.
            if (includeTickQueue && currentTickQueue.Count> 0)
            {
                var ev = currentTickQueue.Dequeue();
                ProcessTimeLineEvent(ev);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scratch list reused by ProcessAnimationEvents to avoid allocating on every pass; it is
        /// cleared before and after each pass.
        /// </summary>
        List<CombatAnimationHandle> animationsToRemove = new();

        /// <summary>
        /// Does nothing while a turn is active. When the earliest timeline entry is a UnitTurn due
        /// this tick, one TryProcessTickAndAdvance call is made; if the tick queue has entries,
        /// that call handles a queued event instead of the turn.
        /// </summary>
        public void CheckStartOfTurn()
        {
            if (nextTurnEvent != null)
            {
                return;
            }
            // Null unless the earliest timeline entry is due at the current tick.
            var nextEvent = nextTimelineEventNow();

            if (nextEvent != null && nextEvent.type == TimelineEvent.Type.UnitTurn)
            {
                if (nextEvent != nextTurnEvent)
                {
                    TryProcessTickAndAdvance();
                }
            }
        }

        /// <summary>
        /// A UnitTurn becomes the active turn and its coroutine starts at once; a Coroutine event
        /// is stepped to its next wait. moment is given only for events that come from the
        /// timeline, so turns coming through other queues keep the previous nextTurnMoment.
        /// </summary>
        void ProcessTimeLineEvent(TimelineEvent ev, TimelineMoment? moment = null)
        {
            switch (ev.type)
            {
                // The same TimelineEvent object serves as the turn token: FinishTurnInternal puts
                // it back on the timeline later.
                case TimelineEvent.Type.UnitTurn:
                    if (nextTurnEvent != null)
                    {
                        Debug.LogWarning("turn not finished properly");
                    }
                    nextTurnEvent = ev;
                    currentTurnProgress = TurnState.Starting;
                    if (moment.HasValue) {
                        nextTurnMoment = moment.Value;
                    }
                    SomethingInterestingHappened();
                    events.SendEvent(ev.unit, new TurnStartEvent() { unit = ev.unit });
                    // extraDelay is left at -1, so the turn coroutine runs synchronously up to its
                    // first yield.
                    StartCombatCoroutine(TurnCoroutine(ev.unit), ev.unit);
                    break;
                case TimelineEvent.Type.Coroutine:
                    StepCoroutine(ev);
                    break;
            }
        }

        /// <summary>
        /// Units added with AI enabled can still be played by hand unless the runner-wide aiEnabled
        /// is on.
        /// </summary>
        public bool ShouldUseAI(CombatUnit unit)
        {
            return aiEnabled && (unit.aiEnabled || fullAI);
        }


        /// <summary>
        /// Advances the coroutine to its next wait and parks the event where that wait is served:
        /// WaitTick on the timeline after current.tick ticks, AnimationsDone in the current tick's
        /// queue, WaitTime in the realtime queue, WaitAnimation under its handle. When the
        /// enumerator ends, finishedHandle is finished so whoever waits on it can continue.
        /// </summary>
        public void StepCoroutine(TimelineEvent ev)
        {
            // coroutine and ev.func are the same enumerator, so Current belongs to the MoveNext
            // call just made.
            var coroutine = ev.func;
            // DetachUnit is the only result that keeps the loop going, so the 100-step cap limits
            // chains of DetachUnit yields; an error is logged if the cap is hit while still
            // looping.
            int maxSteps = 100;

            bool loop = true;
            while (loop && maxSteps > 0)
            {
                maxSteps--;
                loop = false;

                if (ev.func.MoveNext())
                {
                    var current = coroutine.Current;
                    // Once the user is dead, a coroutine still marked for cleanup on death is
                    // dropped at its next yield instead of being rescheduled, and its handle is
                    // finished; the code before that yield has already run.
                    if (current.type != AsyncFuncResult.Type.DetachUnit && ev.cleanupOnDeath && ev.call?.user?.Alive == false)
                    {
                        // Coroutines run on behalf of placeholderUnit keep running even though
                        // that unit is not alive.
                        if (ev.call?.user != placeholderUnit) {
                            ev.finishedHandle?.Finish();
                            break;
                        }
                    }
                    // A WaitTick with a negative tick is ignored by AddTimelineEvent, so the
                    // coroutine is not stepped again and its handle is not finished.
                    switch (current.type)
                    {
                        case AsyncFuncResult.Type.WaitTick:
                            AddTimelineEvent(current.tick, ev);
                            break;
                        // Queued for the current tick, so the coroutine continues after the
                        // realtime and animation waits have been flushed and before the tick
                        // advances.
                        case AsyncFuncResult.Type.AnimationsDone:
                            AddTimelineEventFront(ev);
                            break;
                        case AsyncFuncResult.Type.WaitTime:
                            AddAnimationEvent(current.time, ev);
                            break;
                        case AsyncFuncResult.Type.WaitAnimation:
                            // Throws if another coroutine already waits on the same handle.
                            waitForAnimationEvents.Add(current.animationHandle, ev);
                            break;
                        // Clearing cleanupOnDeath keeps the coroutine alive after its unit dies,
                        // both in the check above and in RemoveAttachedEvents; stepping continues
                        // at once.
                        case AsyncFuncResult.Type.DetachUnit:
                            ev.cleanupOnDeath = false;
                            loop = true;
                            break;
                    }
                }
                else
                {
                    // Reached when MoveNext returns false; loop is still false, so the while
                    // exits.
                    if (ev.finishedHandle != null)
                    {
                        ev.finishedHandle.Finish();
                    }
                }
            }
            // loop stays true only if the last step was DetachUnit with the step cap used up.
            if (loop)
            {
                Debug.LogError("Coroutine tried to do too many config steps");
            }
        }
        /// <summary>
        /// Yields realtime waiters, then animation waiters, then timeline entries in key order; the
        /// current tick's queue and the active turn are left out.
        /// </summary>
        public IEnumerable<TimelineEvent> AllTimeLineEvents()
        {
            foreach (var record in animationEvents)
            {
                yield return record.Value;
            }
            foreach (var record in waitForAnimationEvents)
            {
                yield return record.Value;
            }
            foreach (var record in timeline)
            {
                yield return record.Value;
            }
        }

        /// <summary>
        /// Active turn first, then the timeline in key order; no realtime or animation waiters.
        /// </summary>
        public IEnumerable<TimelineEvent> TimeLineEventsWithCurrentTurn()
        {
            if (CurrentTurnEvent != null)
            {
                yield return CurrentTurnEvent;
            }
            foreach (var record in timeline)
            {
                yield return record.Value;
            }

        }


        /// <summary>
        /// Wraps func in a Coroutine event. A non-negative extraDelay schedules its first step that
        /// many ticks ahead, where 0 means later in the current tick; -1 runs it now up to its
        /// first yield. unit ties the event to that unit for RemoveAttachedEvents, and the returned
        /// event lets callers inspect or shift it.
        /// </summary>
        public TimelineEvent StartCombatCoroutine(IEnumerator<AsyncFuncResult> func, CombatUnit unit = null, AbilityInvocation call = null, int extraDelay = -1, CombatAnimationHandle finishedHandle = null)
        {
            TimelineEvent ev = new TimelineEvent(func, unit);
            ev.call = call;
            ev.finishedHandle = finishedHandle;

            if (extraDelay >= 0)
            {
                AddTimelineEvent(extraDelay, ev);
            }
            else
            {
                StepCoroutine(ev);
            }

            return ev;
        }

        /// <summary>
        /// Creates every collection and zeroes the tick, counter and clock, so a new combat can
        /// begin. Registered handlers, listeners, started and lastInterestingTick are kept.
        /// </summary>
        public void Reset()
        {
            // Units added before Reset are dropped with the old list.
            units = new List<CombatUnit>();
            placeholderUnit = new()
            {
                config = new CombatUnitConfig(),
                side = this.PLAYER_SIDE
            };
            removedUnits = new List<CombatUnit>();
            field = new CombatField(this);

            currentTick = 0;
            timelineCounter = 0;
            time = 0;
            timeline = new SortedDictionary<TimelineMoment, TimelineEvent>();
            currentTickQueue = new Queue<TimelineEvent>();
            animationEvents = new SortedDictionary<RealtimeMoment, TimelineEvent>();
            waitForAnimationEvents = new Dictionary<CombatAnimationHandle, TimelineEvent>();
            nextTurnEvent = null;
            currentTurnProgress = TurnState.None;

            setupFinished = false;
            systemConfigs = new List<CombatData.CombatSystem>();
            systemBlocklist = new HashSet<string>();
            extraRewards.Clear();
            currentResult = new CombatResult();
            stats = new CombatStats();
        }
        
        /// <summary>
        /// Before FinishSetup, AddSystem only records systems; afterwards each new system and each
        /// new unit gets its status effects at once.
        /// </summary>
        bool setupFinished = false;
        /// <summary>
        /// Runs once; later calls return immediately. Systems are added while setupFinished is
        /// still false, so AddSystem does not give effects to units, and then every unit receives
        /// all recorded systems in one pass through ApplySystemsToUnit; systems loaded earlier by
        /// LoadEncounter are in the list and applied too.
        /// </summary>
        public void FinishSetup()
        {
            if (setupFinished)
            {
                return;
            }
            
            // Global systems still get their effect inside AddSystem here, since that branch does
            // not depend on setupFinished.
            foreach (var system in data.systems) 
            {
                if(systemBlocklist.Contains(system.id))
                {
                    continue;
                }
                AddSystem(system);
            }
            setupFinished = true;
            foreach(var unit in units)
            {
                ApplySystemsToUnit(unit);
            }
        }

        /// <summary>
        /// Records the system and works out its starting amount; a caller-given initialValue is
        /// used only for persistent systems. Example: persistent with initialValue 3 gives 3, and a
        /// non-persistent system uses system.initialValue even when 3 is passed. The value of 1 is
        /// always replaced.
        /// </summary>
        public void AddSystem(CombatData.CombatSystem system, long? initialValue = null)
        {
            systemConfigs.Add(system);
            long amount = 1;

            if (initialValue != null && system.persistent)
            {
                amount = initialValue.Value;
            }
            else
            {
                amount = system.initialValue;
            }

            // After setup, units already on the field receive the effect now; later units get it
            // from ApplySystemsToUnit, which always uses system.initialValue.
            if (setupFinished)
            {
                if (system.applyTo != CombatData.CombatSystem.ApplyTo.Global)
                {

                    foreach(var unit in units) {
                        bool add;
                        switch (system.applyTo)
                        {
                            case CombatData.CombatSystem.ApplyTo.Each:
                                add = true;
                                break;
                            case CombatData.CombatSystem.ApplyTo.Player:
                                add = unit.side == PLAYER_SIDE;
                                break;
                            case CombatData.CombatSystem.ApplyTo.Enemy:
                                add = unit.side == ENEMY_SIDE;
                                break;
                            default:
                                add = false;
                                break;

                        }
                        if (add)
                        {
                            AddStatusEffect(unit, system.ID, null, amount);
                        }
                    }
                    
                }
                // Sent only after setup, and for Global systems too.
                events.SendEvent(this, default(CombatSystemChanged));
            }

            // Global systems live on globalSystems with no unit, whether or not setup is finished.
            if (system.applyTo == CombatData.CombatSystem.ApplyTo.Global)
            {
                AddObjStatusEffect(globalSystems, null, system.id, null, amount);
            }
        }

        /// <summary>
        /// Schedules ev dt ticks from now. A negative dt is ignored without error, and a null event
        /// throws. Example: currentTick 12, dt 3 and counter 40 give the key (15, 41).
        /// </summary>
        public void AddTimelineEvent(int dt, TimelineEvent ev)
        {
            if (dt < 0)
            {
                return;
            }
            int tick = currentTick + dt;
            if (ev == null)
            {
                throw new NullReferenceException();
            }
            TimelineMoment moment;
            // For an instant ability scheduled for the current tick, the counter goes into the key
            // negated, so its key differs in sign from the ordinary entries at that tick; either
            // way the counter keeps keys unique.
            if (dt == 0 && ev != null && ev.call?.ability?.instant == true)
            {
                moment = new TimelineMoment(tick, -++timelineCounter);
            }
            else
            {
                moment = new TimelineMoment(tick, (++timelineCounter));
            }
            // Add cannot collide, because every key gets a fresh counter value.
            timeline.Add(moment, ev);
        }

        /// <summary>
        /// Queued for the current tick and handled before any timeline entry of that tick; throws
        /// on null.
        /// </summary>
        public void AddTimelineEventFront(TimelineEvent ev)
        {
            if (ev == null)
            {
                throw new NullReferenceException();
            }
            currentTickQueue.Enqueue(ev);
        }
        /// <summary>
        /// Due at the current realtime plus dt; it uses the same counter as the timeline, so keys
        /// never repeat.
        /// </summary>
        public void AddAnimationEvent(double dt, TimelineEvent ev)
        {
            animationEvents.Add(new RealtimeMoment(time + dt, ++timelineCounter), ev);
        }
        /// <summary>
        /// Returns the lowest position on the side that no unit holds, counting inanimate units.
        /// Example: units at 0 and 2 give 1. There is no upper bound, so a full side gets CELLS or
        /// more; HasEmptySpot checks this first.
        /// </summary>
        public int FindEmptySpot(int side)
        {
            int pos = -1;
            bool found = false;
            do
            {
                pos++;
                found = true;
                foreach (var unit in units)
                {
                    if (unit.side == side && unit.position == pos)
                    {
                        found = false;
                        break;
                    }
                }
            }
            while (!found);

            return pos;
        }

        /// <summary>
        /// Moves along x, the depth. Example: position 1 is (0,1); with delta +1 it becomes (1,1),
        /// which is position 3; with delta -1 x would be -1, so the result is -1.
        /// </summary>
        public int GetRelativeHorizontalPosition(int originalPos, int delta)
        {
            var tuple = PositionToColRow(originalPos);
            tuple.x += delta;
            if (tuple.x < 0 || tuple.x >= ROWS)
            {
                return -1;
            }
            return ColRowToPosition(tuple);
        }

        /// <summary>
        /// Moves along y within a depth row. Example: position 2 is (1,0); with +1 it becomes
        /// (1,1), position 3; position 3 with +1 leaves the grid and gives -1.
        /// </summary>
        public int GetRelativeVerticalPosition(int originalPos, int delta)
        {
            var tuple = PositionToColRow(originalPos);
            tuple.y += delta;
            if (tuple.y < 0 || tuple.y >= COLS)
            {
                return -1;
            }
            return ColRowToPosition(tuple);
        }

        /// <summary>
        /// One step deeper in x; -1 for back-row positions.
        /// </summary>
        public int GetPositionBehind(int pos)
        {
            return GetRelativeHorizontalPosition(pos, 1);
        }

        /// <summary>
        /// One step toward the front in x; -1 for front-row positions.
        /// </summary>
        public int GetPositionInFront(int pos)
        {
            return GetRelativeHorizontalPosition(pos, -1);
        }

        /// <summary>
        /// Counts units on a side; all = true also counts inanimate units, which HasEmptySpot needs
        /// to test for a free cell.
        /// </summary>
        public int UnitsAtSide(int side, bool all = false)
        {
            // inanimate units are excluded from ratio checks
            int count = 0;
            foreach (var unit in units)
            {
                if (unit.side == side)
                {
                    // The tags lookup is not null-guarded; only a null config is skipped by the ?.
                    if (!all) { 
                        if(unit.config?.tags.Contains("inanimate") == true)
                        {
                            continue;
                        }
                    }
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Free-cell test against the 4 grid cells, counting inanimate units because they occupy
        /// cells too.
        /// </summary>
        public bool HasEmptySpot(int side)
        {
            return UnitsAtSide(side, true) < CELLS;
        }

        /// <summary>
        /// Overwrites any position already set on the unit with the first free one.
        /// </summary>
        public void AddUnitAnyPos(CombatUnit unit, bool scheduleTurn = false)
        {
            var pos = this.FindEmptySpot(unit.side);
            unit.position = pos;
            AddUnit(unit, scheduleTurn);
        }

        /// <summary>
        /// Adds the unit to the list and the field. It is scheduled only when asked and not
        /// inanimate, and systems are applied only after setup; the FieldChangeEvent at the end
        /// refreshes the targets of pending abilities.
        /// </summary>
        public virtual void AddUnit(CombatUnit unit, bool scheduleTurn = false)
        {
            units.Add(unit);
            field.AddUnit(unit);


            // The delay counts from the current tick and is not normalised as in InitTurns; a
            // player unit with agility 5 acts in 30 ticks.
            if (scheduleTurn && unit.config?.tags?.Contains("inanimate") != true)
            {
                var delay = this.FirstTurnDelay(unit);
                ScheduleTurn(unit, delay);
            }

            // Before setup, FinishSetup gives this unit its systems later, so applying them here
            // too would apply them twice.
            if (setupFinished)
            {
                ApplySystemsToUnit(unit);
            }
            // The FieldChangeEvent listener refreshes every pending ability's targets and then the
            // targeting counts.
            this.events.SendEvent(this, new FieldChangeEvent());
        }

        /// <summary>
        /// Gives the unit every recorded system whose applyTo matches its side; Global systems are
        /// skipped because they live on globalSystems.
        /// </summary>
        void ApplySystemsToUnit(CombatUnit unit)
        {
            foreach (var sc in systemConfigs)
            {
                if(sc.applyTo == CombatData.CombatSystem.ApplyTo.Each || (sc.applyTo == CombatData.CombatSystem.ApplyTo.Player && unit.side == PLAYER_SIDE)
                    || (sc.applyTo == CombatData.CombatSystem.ApplyTo.Enemy && unit.side == ENEMY_SIDE))
                {
                    long amount = sc.initialValue;
                    AddStatusEffect(unit, sc.ID, null, amount);
                }
            }
        }

        /// <summary>
        /// Builds a unit at full health from a config without placing it. Stats are copied so
        /// changes to the unit do not reach the config, and a null stats block falls back to
        /// default stats.
        /// </summary>
        private CombatUnit CreateUnitFromConfig(CombatUnitConfig config)
        {
            CombatUnit unit = new CombatUnit();
            unit.stats = config.stats != null ? config.stats.Copy() : BaseStats.MakeDefaultStats();
            unit.maxHealth = config.getDefaultMaxHealth();
            unit.health = unit.maxHealth;
            if (config.skills != null)
            {
                // The unit gets its own list, so learning or losing abilities leaves config.skills
                // unchanged; with no skills the unit's abilities stay as CombatUnit creates them.
                unit.abilities = new List<string>();
                unit.abilities.AddRange(config.skills);
            }
            unit.config = config;
            if(config.ai != null)
            {
                // The AI is built for this runner and unit; without one, DoAiTurn uses sharedAi.
                unit.ai = config.ai.MakeAi (this, unit);
            }
            unit.SetEvents();
            return unit;
        }

        /// <summary>
        /// Looks up the config, may swap in a visual variant, creates and places the unit, then
        /// applies the config's initial effects. Returns null with a warning for an unknown id.
        /// </summary>
        protected virtual CombatUnit SpawnUnitImpl(string id, int side, int pos = -1, bool schedulTurn = true, bool useVaraints = true)
        {
            CombatUnitConfig config = data.units.ItemById(id);
            if (config == null)
            {
                Debug.LogWarning("Unit '" + id + "' not found");
                return null;
            }
            // The variant name is drawn with uiRandom; a name missing from the mapping keeps the
            // base config. Later steps, including initial effects, use whichever config was
            // chosen.
            if (config.visualVariants != null && config.visualVariants.Count > 0 && useVaraints)
            {
                var variantName = uiRandom.RandomElement(config.visualVariants);
                config = data.units.Mapping.GetValueOrDefault(variantName, config);
            }
            var unit = CreateUnitFromConfig(config);
            unit.side = side;
            // Units on any side other than the player's are AI-controlled by default;
            // AddUnitFromEncounter can override this.
            unit.aiEnabled = side != PLAYER_SIDE;
            // -1 asks for the first free cell on the side.
            if (pos == -1)
            {
                AddUnitAnyPos(unit, schedulTurn);
            }
            else
            {
                unit.position = pos;
                AddUnit(unit, schedulTurn);
            }
            // Initial effects come after AddUnit, so they stack on top of any system effects
            // already applied.
            if (config.initialEffects != null && config.initialEffects.Length > 0)
            {
                foreach (var sa in config.initialEffects) {
                    AddStatusEffect(unit, sa.name, null, sa.amount.Int(null, -1, true));
                }
            }
            return unit;
        }

        /// <summary>
        /// With a non-negative firstTurnDelay, SpawnUnitImpl is told not to schedule, and the turn
        /// is scheduled exactly that many ticks ahead instead; otherwise FirstTurnDelay is used.
        /// Inanimate units are never scheduled.
        /// </summary>
        public CombatUnit SpawnUnit(string id, int side, int pos = -1, bool schedulTurn = true, int firstTurnDelay = -1)
        {
            var unit = SpawnUnitImpl(id, side, pos, schedulTurn && firstTurnDelay < 0);
            stats?.UpdateUnit(unit);

            if(unit != null && schedulTurn && firstTurnDelay >= 0)
            {
                if (unit.config?.tags?.Contains("inanimate") != true) {
                    ScheduleTurn(unit, firstTurnDelay);
                }
            }

            // CombatUnitSpawnEvent is where UnitSpawnedListener hooks stat changes, so units
            // created some other way do not report stat changes.
            if(unit != null)
                events.SendEvent(unit, new CombatUnitSpawnEvent { unit = unit });
            return unit;
        }

        /// <summary>
        /// Drops every event of the unit that is still bound to its death and finishes the event's
        /// handle, so anything waiting on that handle can continue. Keys are gathered first because
        /// removing during enumeration would throw.
        /// </summary>
        void RemoveAttachedEvents<T>(IDictionary<T, TimelineEvent> list, CombatUnit unit)
        {
            List<T> keysToRemove = new List<T>();
            foreach (var kv in list)
            {
                if (kv.Value.unit == unit && kv.Value.cleanupOnDeath)
                {
                    keysToRemove.Add(kv.Key);
                    kv.Value.finishedHandle?.Finish();
                }
            }
            foreach (var key in keysToRemove)
            {
                list.Remove(key);
            }
        }

        /// <summary>
        /// Removes a unit that is on the field; a second call for the same unit does nothing.
        /// </summary>
        public virtual void RemoveUnit(CombatUnit unit)
        {
            if (units.IndexOf(unit) < 0)
            {
                return;
            }
            units.Remove(unit);
            // Status effects are removed after the unit has left units, so their remove listeners
            // no longer see it on the field.
            RemoveAllStatusEffects(unit);

            removedUnits.Add(unit);

            field.RemoveUnit(unit);

            {
                // Pending coroutines of the unit are dropped from all three keyed stores;
                // coroutines that cleared cleanupOnDeath with DetachUnit are kept.
                RemoveAttachedEvents(this.timeline, unit);
                RemoveAttachedEvents(this.animationEvents, unit);
                RemoveAttachedEvents(this.waitForAnimationEvents, unit);
            }
            // If the removed unit held the turn, the turn is cleared so the turn coroutine's
            // EndTurnIfNotDone finds no active turn and does not reschedule it.
            if (nextTurnEvent?.unit == unit)
            {
                nextTurnEvent = null;
                currentTurnProgress = TurnState.MoveFinished;
            }
            this.events.SendEvent(this, new FieldChangeEvent());
        }

        /// <summary>
        /// Earliest timeline entry with its key, or null with a default key when the timeline is
        /// empty.
        /// </summary>
        private TimelineEvent nextTimelineEvent(out TimelineMoment time)
        {
            var e = this.timeline.GetEnumerator();
            if (e.MoveNext())
            {
                var record = e.Current;
                time = record.Key;
                return record.Value;
            }
            time = new TimelineMoment();
            return null;
        }

        /// <summary>
        /// Like nextTimelineEvent but null unless that entry is due at the current tick.
        /// </summary>
        TimelineEvent nextTimelineEventNow()
        {
            TimelineMoment time;
            var next = nextTimelineEvent(out time);
            if (time.tick == currentTick)
            {
                return next;
            }

            return null;
        }

        public CombatUnit UnitWithCurrentTurn()
        {
            if (nextTurnEvent != null)
            {
                return nextTurnEvent.unit;
            }
            return null;
        }

        /// <summary>
        /// Records the tick of the latest visible change in the combat.
        /// </summary>
        void SomethingInterestingHappened()
        {
            lastInterestingTick = CurrentTick;
        }

        /// <summary>
        /// AI turn: waits for animations, spends focus on a buff if 4 or more is available, picks
        /// and plays a move, waits again and ends the turn. When ChooseMove returns no ability the
        /// turn ends without a move, and the next turn comes after the tickWait left from the
        /// unit's previous move.
        /// </summary>
        IEnumerator<AsyncFuncResult> DoAiTurn(CombatUnit unit)
        {
            yield return AsyncFuncResult.AnimationsDone();
            UnitAI ai = unit.ai;
            if (ai == null)
            {
                // Units without their own AI share one RandomAI instance.
                ai = sharedAi;
            }

            // The focus message is only shown when this runner is a UiCombatRun.
            if(FocusBuffAvailable(unit)) {
                if (this is UiCombatRun self) {
                    self.DoFocusedMessage(unit);
                }
                var buff = ai.ChooseBuff(this, unit);
                UseFocusBuf(unit, buff);
            }
            // Set only after the buff step, so the focus buff is applied during Starting.
            currentTurnProgress = TurnState.WaitingMove;
            yield return AsyncFuncResult.AnimationsDone();

            // The unit can die while the animations run, for example from a reaction to the buff.
            if (!unit.Alive) {
                EndTurnIfNotDone(unit);
                yield break;
            }

            var move = ai.ChooseMove(this, unit);
            if (move.ability != null)
            {
                DoMove(unit, move.ability, move.targets);
            }
            yield return AsyncFuncResult.AnimationsDone();
            // DoMove sets DoingMove only for a successful in-turn move, so MoveFinished marks that
            // a move was actually made.
            if (currentTurnProgress == TurnState.DoingMove)
            {
                currentTurnProgress = TurnState.MoveFinished;
            }

            EndTurnIfNotDone(unit);
        }

        /// <summary>
        /// The guard makes repeated calls safe: FinishTurnInternal leaves the state at None, and
        /// RemoveUnit clears nextTurnEvent, so the turn is finished at most once.
        /// </summary>
        protected void EndTurnIfNotDone(CombatUnit unit)
        {
            if (TurnState.None != currentTurnProgress && nextTurnEvent != null)
            {
                FinishTurn(unit);
            }
        }

        /// <summary>
        /// Interactive turn: after animations it waits until something outside, usually a DoMove
        /// from the UI, moves the state out of WaitingMove, then ends the turn.
        /// </summary>
        protected virtual IEnumerator<AsyncFuncResult> DoInteractiveTurn(CombatUnit unit)
        {
            yield return AsyncFuncResult.AnimationsDone();
            if (currentTurnProgress == TurnState.Starting) {
                currentTurnProgress = TurnState.WaitingMove;
            }
            // Each yield puts the coroutine back in the current tick's queue, so while the player
            // decides, the tick does not advance and every drain of that queue steps this loop
            // once.
            while (currentTurnProgress == TurnState.WaitingMove)
            {
                yield return AsyncFuncResult.AnimationsDone();
            }
            yield return AsyncFuncResult.AnimationsDone();
            if (currentTurnProgress == TurnState.DoingMove)
            {
                currentTurnProgress = TurnState.MoveFinished;
            }
            EndTurnIfNotDone(unit);
        }

        /// <summary>
        /// Chooses the turn coroutine from the active turn's unit, which ProcessTimeLineEvent
        /// passes in as unit.
        /// </summary>
        protected virtual IEnumerator<AsyncFuncResult> TurnCoroutine(CombatUnit unit)
        {
            if (ShouldUseAI(nextTurnEvent.unit))
            {
                return DoAiTurn(nextTurnEvent.unit);
            }
            else
            {
                return DoInteractiveTurn(unit);
            }
        }

        /// <summary>
        /// Only the unit holding the active turn can end it; any other unit only triggers a
        /// warning.
        /// </summary>
        public void FinishTurn(CombatUnit unit)
        {
            if (nextTurnEvent?.unit != unit)
            {
                Debug.LogWarning("Trying to finish non activated turn");
                return;
            }
            FinishTurnInternal(unit);
        }

        /// <summary>
        /// Clears the active turn before sending TurnEndEvent, so its listeners already see no turn
        /// in progress, then puts the same event back on the timeline.
        /// </summary>
        void FinishTurnInternal(CombatUnit unit)
        {
            // Kept in a local because nextTurnEvent is cleared on the next line.
            var nextEvent = nextTurnEvent;
            nextTurnEvent = null;
            currentTurnProgress = TurnState.None;

            // turn can be finished on unit death before next scheduled quueued item even started
            if (!unit.Alive)
            {
                return;
            }

            events.SendEvent(unit, new TurnEndEvent { unit = unit });

            // tickWait comes from the unit's last in-turn DoMove; a negative value means none was
            // set, and 10 ticks are used. Example: tickWait 7 at tick 20 puts the next turn at
            // tick 27.
            long delay = 10;
            if (unit.tickWait >= 0)
            {
                delay = unit.tickWait;
            }

            AddTimelineEvent((int)delay, nextEvent);
        }

        /// <summary>
        /// The source itself matches only the Self flag, never Allies; other units match Allies or
        /// Enemy by comparing sides.
        /// </summary>
        public bool CanTargetSide(CombatUnit source, CombatUnit target, AllowedTargets targets)
        {
            int targetSide = target.side;
            if (source == target)
            {
                return targets.HasFlag(AllowedTargets.Self);
            }

            if (source.side == target.side)
            {
                if (targets.HasFlag(AllowedTargets.Allies))
                {
                    return true;
                }
            }
            else
            {
                if (targets.HasFlag(AllowedTargets.Enemy))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the checks in order: guard, the filter's status check, the filter's condition, then
        /// either a plain side check or a positional rule chosen by the positional target flags.
        /// </summary>
        public bool CanTarget(CombatUnit source, CombatAbility ability, CombatUnit target)
        {
            Vector2Int sourceField = PositionToColRow(source.position);
            Vector2Int targetField = PositionToColRow(target.position);
            int targetSide = target.side;

            // A guarded unit cannot be hit by Melee abilities unless it is also exposed or the
            // ability carries ignore_guard.
            if (target.StatusAmount("cw.guarded") > 0 && target.StatusAmount("cw.exposed") <= 0 && ability.tags.Contains("Melee") && !ability.tags.Contains("ignore_guard"))
            {
                return false;
            }

            var condition = ability.targetFilter;
            if(!condition.StatusEffectCheck(target))
            {
                return false;
            }

            var call = new AbilityInvocation(ability, source, new List<CombatUnit> { target });
            // readOnly gives the condition previewRandom, so checking targets does not use rolls
            // from the gameplay generator.
            var evalContext = ExpressionContext(call, readOnly: true);
            if (!condition.ConditionCheck(evalContext))
            {
                return false;
            }

            // True when the ability uses only side flags inside All and no positional ones.
            if ((ability.targets & AllowedTargets.All) == ability.targets)
            {
                if (!CanTargetSide(source, target, ability.targets))
                {
                    return false;
                }
                // Ally-only abilities skip inanimate allies unless the ability itself is tagged
                // inanimate.
                bool inanimate = target.config?.tags?.Contains("inanimate") == true;
                bool targetsOnlyInanimate = ability.tags.Contains("inanimate");
                if ( (ability.targets == AllowedTargets.Allies || ability.targets == AllowedTargets.Friendly) && inanimate && !targetsOnlyInanimate)
                {
                    return false;
                }
                return true;
            }
            else if (ability.targets.HasFlag(AllowedTargets.EnemyFrontRow) && source.side != target.side)
            {
                // A target is valid only if no shallower depth on its side has units. Example: a
                // target at position 2 (x = 1) is blocked while any enemy stands at x = 0.
                for (int c = targetField.x - 1; c >= 0; c--)
                {
                    if (field.HaveUnitsInRow(target.side, c))
                    {
                        return false;
                    }
                }
                return true;
            }
            else if (ability.targets.HasFlag(AllowedTargets.EnemyBackRow) && source.side != target.side)
            {
                // Mirror of the front-row rule: no unit may stand deeper than the target.
                for (int c = targetField.x + 1; c < ROWS; c++)
                {
                    if (field.HaveUnitsInRow(target.side, c))
                    {
                        return false;
                    }
                }
                return true;
            }
            else if (ability.targets.HasFlag(AllowedTargets.InFront))
            {
                // Enemy case: both units in the front row and in the same y, facing each other.
                if ((ability.targets & AllowedTargets.All) == 0 || ability.targets.HasFlag(AllowedTargets.Enemy))
                {
                    if (source.side != targetSide
                        && sourceField.y == targetField.y
                        && sourceField.x == 0 && targetField.x == 0)
                    {
                        return true;
                    }
                }
                // Ally case: the target stands directly in front of the source in the same y.
                if (ability.targets.HasFlag(AllowedTargets.Allies))
                {
                    if (source.side == targetSide
                    && sourceField.y == targetField.y
                    && sourceField.x - 1 == targetField.x)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Turns a target request into the final target list. Caller-given targets win for
        /// Multiple, All and Random; otherwise the targeting type picks from PotentialTargets or
        /// builds an area around a base target.
        /// </summary>
        public List<CombatUnit> resolveTargets(List<CombatUnit> targets, SidePos targetPos, CombatAbility ability, CombatUnit source, Expression.EvalContext context = null)
        {
            // For these types a caller-given list is used as is, even when it is empty.
            if (targets != null)
            {
                if (ability.targetingType == TargetingType.Multiple ||
                    ability.targetingType == TargetingType.All ||
                    ability.targetingType == TargetingType.Random)
                {
                    return targets;
                }
            }

            if (targets == null)
            {
                targets = new List<CombatUnit>();
            }

            // Number of targets for Multiple and Random, and the reach in cells for area
            // targeting.
            int amount = (int)ability.targetAmount.Int(context);
            switch (ability.targetingType)
            {
                // Potential targets are passed to random.RandomChoice with amount only when there
                // are more than amount of them.
                case TargetingType.Multiple:
                    targets = this.PotentialTargets(source, ability);
                    if (targets.Count > amount)
                    {
                        random.RandomChoice(targets, amount);
                    }
                    break;
                // Every unit the ability can currently target.
                case TargetingType.All:
                    targets = this.PotentialTargets(source, ability);
                    break;
                // A shuffle followed by cutting to amount; with amount 0 or less the list stays as
                // it came in, which is empty when targets was null.
                case TargetingType.Random:
                    if (amount > 0)
                    {
                        targets = this.PotentialTargets(source, ability);
                        if (targets.Count > amount)
                        {
                            Util.ShuffleList(ref targets);
                            targets.RemoveRange(amount, targets.Count - amount);
                        }
                    }
                    break;
                // Types without the TargetRelBase flag return the incoming list unchanged.
                default:
                    {
                        var origType = ability.targetingType;
                        if (origType.HasFlag(TargetingType.TargetRelBase))
                        {
                            // Without a chosen target or position, the first valid target becomes
                            // the base; only one base target is kept.
                            if (targets.Count < 1 && targetPos.Unset)
                            {
                                targets = this.PotentialTargets(source, ability, 1);
                            }
                            if (targets.Count > 1)
                            {
                                targets.RemoveRange(1, targets.Count - 1);
                            }

                            // The base position comes from the base target when the caller gave
                            // none.
                            if (targetPos.Unset && targets.Count > 0)
                            {
                                targetPos = targets[0].Placement;
                            }

                            // The list is rebuilt from the grid, starting with the unit at the
                            // base position.
                            targets.Clear();
                            if (targetPos.Unset)
                            {
                                // nothing to target
                                return targets;
                            }
                            var pos = PositionToColRow(targetPos.pos);
                            // Collects units on the base position's side: the one on the base
                            // cell, units in the same y within amount cells deeper
                            // (TargetAndBehind) or shallower (TargetFront), and units in the same
                            // x within amount cells down (TargetDown) or up (TargetUp).
                            foreach (var unit in units)
                            {
                                if (unit.side != targetPos.side)
                                {
                                    continue;
                                }
                                if (targets.Count > 0 && unit == targets[0])
                                {
                                    continue;
                                }
                                var unitPos = PositionToColRow(unit.position);
                                if (unitPos == pos)
                                {
                                    targets.Add(unit);
                                    continue;
                                }
                                // Example: base position 0 is (0,0); with TargetAndBehind and
                                // amount 1, the unit at position 2 (1,0) joins, while the one at
                                // position 1 (0,1) needs TargetDown.
                                if (unitPos.y == pos.y)
                                {
                                    if (unitPos.x > pos.x && unitPos.x - pos.x <= amount && origType.HasFlag(TargetingType.TargetAndBehind))
                                    {
                                        targets.Add(unit);
                                    }
                                    else
                                    if (unitPos.x < pos.x && pos.x - unitPos.x <= amount && origType.HasFlag(TargetingType.TargetFront))
                                    {
                                        targets.Add(unit);
                                    }
                                    continue;
                                }
                                // Only straight lines count; a diagonal unit matches neither
                                // branch and is left out.
                                if (unitPos.x == pos.x)
                                {
                                    if (unitPos.y > pos.y && unitPos.y - pos.y <= amount && origType.HasFlag(TargetingType.TargetDown))
                                    {
                                        targets.Add(unit);
                                    }
                                    else
                                    if (unitPos.y < pos.y && pos.y - unitPos.y <= amount && origType.HasFlag(TargetingType.TargetUp))
                                    {
                                        targets.Add(unit);
                                    }
                                    continue;
                                }
                            }
                            // Nearest first by grid distance |dx| + |dy| from the base cell, so
                            // the base unit, at distance 0, leads.
                            targets.Sort((a, b) => { 
                                var aPos = PositionToColRow(a.position);
                                var bPos = PositionToColRow(b.position);
                                var aDist = Math.Abs(aPos.x - pos.x) + Math.Abs(aPos.y - pos.y);
                                var bDist = Math.Abs(bPos.x - pos.x) + Math.Abs(bPos.y - pos.y);
                                return aDist.CompareTo(bDist);
                            });
                        }
                        break;
                    }
            }

            return targets;
        }
        /// <summary>
        /// Valid targets in the order of units; maxCount -1 means no limit, 0 returns an empty list
        /// at once, and n stops after n matches.
        /// </summary>
        public List<CombatUnit> PotentialTargets(CombatUnit source, CombatAbility ability, int maxCount = -1)
        {
            List<CombatUnit> targets = new List<CombatUnit>();
            // Checked before the loop because the countdown below only stops on reaching 0 from a
            // positive value.
            if (maxCount == 0)
            {
                return targets;
            }
            foreach (var potential in units)
            {
                if (CanTarget(source, ability, potential))
                {
                    targets.Add(potential);
                    if (maxCount > 0)
                    {
                        maxCount--;
                        if (maxCount == 0)
                        {
                            break;
                        }
                    }
                }
            }
            return targets;
        }

        /// <summary>
        /// Stops at the first valid target, which is cheaper than a full scan.
        /// </summary>
        public bool AbilityHaveTargets(CombatAbility ability, CombatUnit user)
        {
            return this.PotentialTargets(user, ability, 1).Count > 0;
        }
        /// <summary>
        /// Multiple and area abilities need the player to pick; all other types resolve their
        /// targets on their own.
        /// </summary>
        public bool NeedManualTargeting(CombatUnit source, CombatAbility ability)
        {
            if (ability.targetingType == TargetingType.Multiple)
            {
                var amount = ability.targetAmount.Int(this.ExpressionContext(new AbilityInvocation(ability, source, null), true));
                return true;
            }
            else if (ability.targetingType.HasFlag(TargetingType.TargetRelBase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks through the source's pending ability coroutines for one aimed at target; the
        /// active turn and the current tick's queue are not searched.
        /// </summary>
        public bool IsTargeting(CombatUnit source, CombatUnit target)
        {
            foreach (var tev in this.AllTimeLineEvents())
            {
                if (tev.type == TimelineEvent.Type.Coroutine && tev.unit == source && tev.call?.ability != null)
                {
                    if (tev.call.targets.Contains(target))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a context for the call's current target. If the ability has no amount expression,
        /// AMOUNT is then set to 1.
        /// </summary>
        public Expression.EvalContext ExpressionContext(AbilityInvocation call, bool readOnly = false)
        {
            // Passing the ability's own amount makes the inner overload use DEFAULT_AMOUNT.
            Expression amountOverride = call?.ability?.amount;
            var ctx2 = ExpressionContext(call, call?.currentTarget, amountOverride, readOnly);
            if (amountOverride == null)
            {
                ctx2.SetVar("AMOUNT", 1);
            }
            return ctx2;
        }

        /// <summary>
        /// Sets combat, call, AMOUNT, TARGET and random. AMOUNT is the given expression unless that
        /// is the call's own ability amount, in which case DEFAULT_AMOUNT reads it through call at
        /// evaluation time. readOnly selects previewRandom, used for previews and target checks.
        /// </summary>
        public Expression.EvalContext ExpressionContext(AbilityInvocation call, CombatUnit currentTarget, Expression amount, bool readOnly)
        {
            var evalContext = new Expression.EvalContext((Dictionary<string, object>)null, null);
            evalContext.SetVar("combat", this);
            evalContext.SetVar("call", call);
            // if 'call' references ability without amount, we shouldn't change it
            evalContext.SetVar("AMOUNT", amount != call?.ability?.amount ? amount : CombatRunner.DEFAULT_AMOUNT);
            evalContext.SetVar("TARGET", currentTarget);
            // Only contexts that may change the game get the real generator.
            if(readOnly)
            {
                evalContext.SetVar("random", this.previewRandom);
            }
            else
            {
                evalContext.SetVar("random", this.random);
            }

            return evalContext;
        }

        /// <summary>
        /// Adjusts an ability's delay and delay-after by agility, with reduction = 5 - agility.
        /// Example: delay 10, delayAfter 5, agility 7 gives reduction -2 and the result (8, 5);
        /// delay 0, delayAfter 5 gives (0, 3).
        /// </summary>
        public (int, int) CalculateDelays(CombatUnit unit, int delay, int delayAfter, CombatAbility ability = null)
        {
            var agility = unit.stats.agility;
            // let's do this as a placeholder for now
            // added archetypes should get modified version
            const int AGILITY_REDUCTION = 5;

            // NoAgility abilities keep their configured delays.
            int agilityReduction = AGILITY_REDUCTION - agility;
            if (ability != null && ability.tags.Contains("NoAgility"))
            {
                agilityReduction = (0);
            }

            int usedDelay = 0;
            int usedDelayAfter = delayAfter; 
            // Example: delay 10, delayAfter 5, agility 20 gives reduction -15 and usedDelay 0; the
            // reduction drops to -5 after the delay took its share, and delayAfter becomes 0, so
            // the result is (0, 0).
            if (delay > 0)
            {
                usedDelay = Math.Max(0, delay + agilityReduction);
                // Only the part of a large reduction that the delay could not absorb carries over
                // to the delay-after.
                if (delay > 0 && agilityReduction <= -delay)
                {
                    agilityReduction += delay;
                }
            }

            // Delay-after is reduced only when the main delay is already 0; with usedDelay 8 the
            // delayAfter of 5 stays untouched.
            if (delayAfter > 0 && usedDelay <= 0)
            {
                usedDelayAfter = Math.Max(0, delayAfter + agilityReduction);
            }

            // Keeps usedDelay + usedDelayAfter from going negative.
            usedDelayAfter = Math.Max(usedDelayAfter, -usedDelay);

            return (usedDelay, usedDelayAfter);
        }

        /// <summary>
        /// Null-safe form of AbilityHaveTargets.
        /// </summary>
        public bool CouldUseAbility(CombatUnit user, CombatAbility ability)
        {
            if (user == null || ability == null)
            {
                return false;
            }
            var targets = PotentialTargets(user, ability, 1);

            if (targets.Count() <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Plays an ability: picks the handler, resolves targets, computes delays, sets the turn
        /// state, sends AbilityUseEvent and starts the handler coroutine. Returns null and changes
        /// nothing when no target resolves.
        /// </summary>
        public AbilityInvocation DoMove(CombatUnit unit, CombatAbility ability, List<CombatUnit> targets = null, bool outOfTurn = false, int extraDelay = -1, Expression amountOverride = null)
        {

            AbilityHandler handler = null;
            // An unregistered handler name falls through to the default handler.
            if (ability.handler != null)
            {
                if (!abilityHandlers.TryGetValue(ability.handler, out handler))
                {
                    handler = null;
                }
            }

            // With no handler at all, the move still resolves targets, sets delays and sends
            // AbilityUseEvent, but no coroutine runs.
            if (handler == null)
            {
                if (DEFAULT_ABILITY_HANDLER != "")
                {
                    bool foundHandler = abilityHandlers.TryGetValue(DEFAULT_ABILITY_HANDLER, out handler);
                    if (!foundHandler)
                    {
                        handler = null;
                    }
                }
            }

            // evalContext holds use itself, so expressions read the invocation's current state
            // when they are evaluated.
            var use = new AbilityInvocation(ability, unit, targets);
            var evalContext = ExpressionContext(use, false);

            // The override replaces the amount through use.ModifyAbility and keeps a copy in
            // baseAmountOverride.
            if (amountOverride != null)
            {
                use.ModifyAbility.amount = amountOverride;
                use.baseAmountOverride = amountOverride.Copy();
            }

            // An empty list here means the ability has no valid target, and the move is abandoned.
            targets = resolveTargets(targets, new SidePos() { side = ENEMY_SIDE, pos = -1 }, use.ability, unit, evalContext);
            if (targets.Count == 0)
            {
                bool allowedNoTargets = ShouldUseAI(unit);

                return null;
            }
            use.targets = targets;


            // The delay expression is evaluated once, with the gameplay generator.
            use.delay = (int)use.ability.delay.Int(evalContext);
            // An in-turn move sets the unit's next-turn wait. Example: delays (8, 5) give tickWait
            // 13, and a non-instant ability waits at least 1 tick. An out-of-turn move ignores
            // delayAfter and leaves tickWait alone.
            if (!outOfTurn)
            {
                if (CurrentTurnEvent?.unit != unit)
                {
                    Debug.LogWarning("Doing move with wrong unit");
                }
                use.delayAfter = (int)use.ability.delayAfter.Int(evalContext);
                (use.delay, use.delayAfter) = CalculateDelays(unit, use.delay, use.delayAfter, use.ability);

                int mainDelay = use.delay + use.delayAfter;
                unit.tickWait = mainDelay;
                if (!use.ability.instant)
                {
                    unit.tickWait = Math.Max(1, unit.tickWait);
                }
            }
            else
            {
                (use.delay, use.delayAfter) = CalculateDelays(unit, use.delay, 0, use.ability);
            }

            // Only in-turn moves change the turn state, which the turn coroutines read to finish
            // the turn.
            if (CurrentTurnEvent != null)
            {
                if ((currentTurnProgress == TurnState.WaitingMove || currentTurnProgress == TurnState.Starting) && !outOfTurn)
                {
                    currentTurnProgress = TurnState.DoingMove;
                }
            }

            // Listeners can set use.cancelled to stop the handler from starting; the delays and
            // tickWait are already set by then.
            events.SendEvent(unit, new AbilityUseEvent(use));

            // The coroutine is tied to the unit, so the unit's death drops it unless the handler
            // detaches.
            if (handler != null && !use.cancelled)
            {
                StartCombatCoroutine(handler(use, this), unit, use, extraDelay);
            }

            return use;
        }

        /// <summary>
        /// Looks up the ability by id and plays it; an unknown id only logs a warning.
        /// </summary>
        public void DoMove(CombatUnit unit, string abilityId, bool endTurn = false, bool outOfTurn = false, int extraDelay = -1, Expression amountOverride = null, List<CombatUnit> targets = null)
        {
            if (this.data.AbilityById.TryGetValue(abilityId, out var ability))
            {
                this.DoMove(unit, ability, targets, outOfTurn, extraDelay, amountOverride);
            }
            else
            {
                Debug.LogWarning("Uknown ability '" + (abilityId) + "'");
            }
        }


        /// <summary>
        /// A fresh UnitTurn event; a negative dTick is ignored by AddTimelineEvent.
        /// </summary>
        public void ScheduleTurn(CombatUnit unit, int dTick)
        {
            TimelineEvent ev = new TimelineEvent();
            ev.type = TimelineEvent.Type.UnitTurn;
            ev.unit = unit;
            AddTimelineEvent(dTick, ev);
        }

        /// <summary>
        /// Player units wait 50 - 4 * agility ticks and other sides 5 fewer. Example: agility 5
        /// gives 30 for the player and 25 for an enemy.
        /// </summary>
        int FirstTurnDelay(CombatUnit unit)
        {
            return unit.side == PLAYER_SIDE ? 50 - 4 * unit.stats.agility : 50 - 4 * unit.stats.agility - 5;
        }

        /// <summary>
        /// Schedules one first turn per animate unit, shifted so the earliest unit acts at the
        /// current tick. clear = false keeps events already on the timeline.
        /// </summary>
        public void InitTurns(bool clear = true)
        {
            if (clear)
            {
                ClearTimeline();
            }
            if (units.Count <= 0)
            {
                return;
            }

            // Example: player agility 5 gives 30 and enemy agility 8 gives 13; after subtracting
            // the minimum 13 the player acts in 17 ticks and the enemy at once.
            int[] deltas = new int[units.Count];
            for (int c = 0; c < units.Count; c++)
            {
                CombatUnit unit = units[c];
                deltas[c] = this.FirstTurnDelay(unit);
            }
            // The minimum also counts inanimate units, which are never scheduled.
            int min = deltas.Min();
            for (int c = 0; c < units.Count; c++)
            {
                CombatUnit unit = units[c];
                if (unit.config?.tags?.Contains("inanimate") != true)
                {
                    ScheduleTurn(unit, deltas[c] - min);
                }
            }
        }

        /// <summary>
        /// Applies systems, announces the start and tick 0, marks the combat running, then flushes
        /// pending animation work; a turn is started here only if that flush found work or the
        /// combat is not interactive.
        /// </summary>
        public virtual void StartCombat(bool interactive = false)
        {
            // Systems first, so CombatStartEvent listeners see units with their system effects.
            FinishSetup();
            this.events.SendEvent(this, default(CombatStartEvent));
            // Sent with tick 0 whatever currentTick holds, and its listener recomputes the
            // targeting counts.
            this.events.SendEvent(this, new TickEvent { tick = 0 });
            started = true;
            run = true;

            // make sure player can see what's happening
            if (ProcessAnimationEvents(-1) || (interactive == false))
            {
                CheckStartOfTurn();
            }
        }

        /// <summary>
        /// Empties the timeline and the current tick's queue and clears the active turn; realtime
        /// and animation waiters stay.
        /// </summary>
        public void ClearTimeline(bool clearNextTurn = true)
        {
            timeline.Clear();
            nextTurnEvent = null;
            currentTurnProgress = TurnState.None;
            currentTickQueue.Clear();
        }

        /// <summary>
        /// Logs the tick, the queue sizes, the turn holder and each timeline entry as tick, type
        /// and side:position, plus the ability id for coroutines.
        /// </summary>
        public void DumpState()
        {
            Debug.Log($"time: {currentTick}");

            Debug.Log($"queues {animationEvents.Count} {waitForAnimationEvents.Count} {currentTickQueue.Count}");
            Debug.Log($"currentTurn: {UnitWithCurrentTurn()}");
            foreach (var kv in timeline)
            {
                var s = $"t- {kv.Key.tick} {kv.Value.type} {kv.Value.unit.side}:{kv.Value.unit.position}";
                if(kv.Value.type == TimelineEvent.Type.Coroutine)
                {
                    if (kv.Value.call != null)
                    {
                        s += " " + kv.Value.call.ability.id;
                    }
                }
                Debug.Log(s);
            }
        }

        /// <summary>
        /// The base runner has no audio or visuals; these hooks are meant for subclasses. The
        /// animation hooks return a handle around no animation.
        /// </summary>
        public virtual void PlaySound(string name, float volume = 1, float delay = 0, Vector2 position = default)
        {
        }

        public virtual CombatAnimationHandle EffectAnimation(string name, Vector2 position, Vector3 scale)
        {
            return new CombatAnimationHandle((EffectAnimationBase)null);
        }

        public virtual CombatAnimationHandle EffectAnimation(string name, BodyRegion placement, AnimationDirection direction, Vector2 offset, CombatUnit target = null, bool flipY = false)
        {

            return new CombatAnimationHandle((EffectAnimationBase)null);
        }

        public virtual CombatAnimationHandle UnitAnimation(UnitAnimationEffect effect, CombatUnit target)
        {
            return new CombatAnimationHandle((EffectAnimationBase)null);
        }

        public virtual CombatAnimationHandle ProjectileAnimation(ProjectileIO config, CombatUnit source, CombatUnit target)
        {
            return new CombatAnimationHandle((EffectAnimationBase)null);
        }

        /// <summary>
        /// Plays a named effect group. The amount is evaluated once into a constant, so every
        /// effect in the group sees the same number. Returns a handle that finishes when the
        /// group's coroutine ends; an unknown group logs a warning and returns an empty handle.
        /// </summary>
        public virtual CombatAnimationHandle DoEffect(string name, Expression amount, AbilityInvocation call, CombatUnit target, Expression.EvalContext context = null)
        {
            SomethingInterestingHappened();
            if (!data.EffectById.TryGetValue(name, out var effectGroup))
            {
                Debug.LogWarning("Effect group " + name + " not found");
                return new CombatAnimationHandle((EffectAnimationBase)null);
            }
            // Without an invocation, a synthetic one is built with the target as user and current
            // target.
            if (call == null)
            {
                call = new AbilityInvocation(null, target, null);
                call.currentTarget = target;
            }
            // Evaluated with the given context, before any context of its own is built.
            var amountCopy = new Expression(amount.Int(context));
            // A given context is copied, so setting AMOUNT below does not change the caller's
            // context.
            var context2 = context != null ? context.Copy() : this.ExpressionContext(call, target, amount, false);
            context2.SetVar("AMOUNT", amountCopy);
            return this.RunEffectsAsAnimationHandle(effectGroup.effects, call, amountCopy, target, context: context2);
        }

        /// <summary>
        /// Calls a registered gameplay handler at once; an unknown name logs a warning and does
        /// nothing.
        /// </summary>
        public void RunGameplayHandler(string name, AbilityInvocation call, long amount, CombatUnit target, string nameArg)
        {
            SomethingInterestingHappened();
            if (!abilityGameplayHandlers.TryGetValue(name, out var gameplayHandler))
            {
                Debug.LogWarning("Function '" + name + "' not found");
                return;
            }
            gameplayHandler(call, this, nameArg, amount, target);
        }

        /// <summary>
        /// Unit form of AddObjStatusEffect; a null unit logs a warning and adds nothing.
        /// </summary>
        public void AddStatusEffect(CombatUnit unit, string id, AbilityInvocation call, long amount)
        {
            if (unit == null)
            {
                Debug.LogWarning("Missing target unit for status effect '" + id + "'");
                return;
            }
            AddObjStatusEffect(unit.statusEffect, unit, id, call, amount);
        }
        /// <summary>
        /// Adds or stacks a status effect on target. Listeners of StatusEffectWillApplyEvent may
        /// cancel it or change the amount. A new instance is registered and announced with a start
        /// event; a combined instance gets only apply and change events.
        /// </summary>
        public void AddObjStatusEffect(RegisteredCallbacks target, CombatUnit unit, string id, AbilityInvocation call, long amount)
        {
            if (!data.StatusEffectById.TryGetValue(id, out var effect))
            {
                Debug.LogWarning("Status effect '" + id + "' not found");
                return;
            }
            // A visible effect marks the tick as interesting even if it is cancelled below.
            if (!effect.hidden)
            {
                SomethingInterestingHappened();
            }
            if (target == null)
            {
                Debug.LogWarning("Missing target object status effect '" + id + "'");
                return;
            }
            StatusEffect existing = null;
            // Only combining effects look up an existing instance; others create a new instance
            // each time.
            if (effect.combine)
            {
                existing = target.GetStatusEffect(id);
            }

            long oldAmount = 0;
            if (existing != null)
            {
                oldAmount = existing.Amount;
            }

            // Checked twice, before and after the will-apply listeners, because they may lower the
            // amount to 0 or below.
            if (effect.removeOn0 && amount <= 0)
            {
                return;
            }

            // oldAmount is the existing instance's amount, or 0 when there is none.
            var eventApply = new StatusEffectWillApplyEvent
            {
                effect = effect,
                target = unit,
                oldAmount = oldAmount,
                amount = amount,
                call = call,
            };
            events.SendEvent(unit, eventApply);
            if (eventApply.canceled)
            {
                return;
            }
            amount = eventApply.amount;

            if (effect.removeOn0 && amount <= 0)
            {
                return;
            }

            // effect.Add receives the existing instance for combining effects and may return it or
            // a new one; null means nothing was applied.
            var newEffect = effect.Add(target, this.CurrentTick, amount, existing, call);
            if (newEffect != null)
            {
                // A combined instance that is already in the list must not be added or registered
                // a second time.
                if (!effect.combine || existing != newEffect)
                {
                    target.items.Add((id, newEffect));
                    newEffect.Register(target, this);
                    this.events.SendEvent(unit, new StatusEffectStartEvent { effect = newEffect, target = unit, call = call });
                }

                this.events.SendEvent(unit, new StatusEffectApplyEvent { effect = newEffect, target = unit, oldAmount = oldAmount, call = call });
                this.events.SendEvent(unit, new StatusEffectChangeEvent { effect = newEffect, target = unit, oldAmount = oldAmount, call = call });
            }
        }

        /// <summary>
        /// Unit form of ReduceObjEffect.
        /// </summary>
        public void ReduceEffect(CombatUnit unit, StatusEffect effect, long amount, AbilityInvocation reason = null)
        {
            ReduceObjEffect(unit.statusEffect, unit, effect, amount, reason);
        }

        /// <summary>
        /// Lowers one specific instance; if it is not on target, nothing happens.
        /// </summary>
        public void ReduceObjEffect(RegisteredCallbacks target, CombatUnit unit, StatusEffect effect, long amount, AbilityInvocation reason = null)
        {
            for (int c = 0; c < target.items.Count; c++)
            {
                StatusEffect tested = target.items[c].Item2;
                if (tested == effect)
                {
                    long oldAmount = effect.Amount;
                    // The reduction stops at 0. Example: amount 3 reduced by 5 becomes 0, and the
                    // change event reports oldAmount 3.
                    effect.Amount -= Math.Min(amount, oldAmount);
                    this.events.SendEvent(unit, new StatusEffectChangeEvent { effect = effect, target = unit, oldAmount = oldAmount, call = reason });

                    // Removal sends end and remove events and only then unregisters the effect's
                    // callbacks.
                    if (effect.config.removeOn0 && effect.Amount <= 0)
                    {
                        target.items.RemoveAt(c);
                        this.events.SendEvent(unit, new StatusEffectEndEvent { effect = effect, target = unit, call = reason });
                        this.events.SendEvent(unit, new StatusEffectRemoveEvent { effect = effect, target = unit, call = reason });
                        effect.Unregister(target, this);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Unit form of RemoveObjStatusEffect.
        /// </summary>
        public void RemoveStatusEffect(CombatUnit unit, StatusEffect effect)
        {
            RemoveObjStatusEffect(unit.statusEffect, unit, effect);
        }

        /// <summary>
        /// Removes one instance in two phases. First its amount is set to 0 with a removeEarly
        /// change event; then the entry is removed, a remove event is sent and the callbacks are
        /// unregistered. No end event is sent.
        /// </summary>
        public void RemoveObjStatusEffect(RegisteredCallbacks target, CombatUnit context, StatusEffect effect)
        {
            if (effect == null)
            {
                return;
            }

            int startingIndex = 0;
            // Scans from the end and stops at the last occurrence of the instance.
            for (int c = target.items.Count - 1; c >= 0; c--)
            {
                StatusEffect tested = target.items[c].Item2;
                if (tested == effect)
                {
                    startingIndex = c;
                    long oldAmount = tested.Amount;
                    tested.Amount = 0;
                    events.SendEvent(context, new StatusEffectChangeEvent { effect = tested, target = context, oldAmount = oldAmount, removeEarly = true });
                    break;
                }
            }

            // Change listeners may have altered the list, so the remembered index is checked again
            // and the scan restarts from the end if it no longer points at the instance.
            if (startingIndex >= target.items.Count || target.items[startingIndex].Item2 != effect)
            {
                startingIndex = target.items.Count - 1;
            }

            // If the instance is gone by now, nothing is removed.
            for (int c = startingIndex; c >= 0; c--)
            {
                StatusEffect tested = target.items[c].Item2;
                if (tested == effect)
                {
                    target.items.RemoveAt(c);
                    events.SendEvent(context, new StatusEffectRemoveEvent { effect = tested, target = context });
                    tested.Unregister(target, this);
                    return;
                }
            }

        }

        /// <summary>
        /// Looks the instance up by id; when the unit lacks it, the null instance makes the removal
        /// a no-op.
        /// </summary>
        [Expression.MethodPreference]
        public void RemoveStatusEffect(CombatUnit unit, string id)
        {
            RemoveStatusEffect(unit, unit.statusEffect.GetStatusEffect(id));
        }


        /// <summary>
        /// Unit form of SetObjStatusAmount.
        /// </summary>
        public void SetStatusAmount(CombatUnit unit, string id, int amount, bool skipUnchanged = true)
        {
            SetObjStatusAmount(unit.statusEffect, unit, id, amount, skipUnchanged);
        }

        /// <summary>
        /// Sets an effect to an exact amount. Unknown ids are ignored. A removeOn0 effect at 0 or
        /// below is removed, an existing instance is changed in place, and a missing one is added.
        /// </summary>
        public void SetObjStatusAmount(RegisteredCallbacks target, CombatUnit unit, string id, int amount, bool skipUnchanged = true)
        {
            var effect = target.GetStatusEffect(id);
            var config = data.StatusEffectById.GetValueOrDefault(id);
            if (config == null)
            {
                return;
            }

            // Removing an absent effect does nothing, so an amount of 0 on a missing effect leaves
            // it missing.
            if (config.removeOn0 && amount <= 0)
            {
                RemoveObjStatusEffect(target, unit, effect);
            }
            else if (effect != null)
            {
                long oldAmount = effect.Amount;
                // Setting an existing instance skips the will-apply listeners; with skipUnchanged
                // a same value sends no change event.
                if ((oldAmount != amount) || !skipUnchanged)
                {
                    effect.Amount = amount;
                    events.SendEvent(unit, new StatusEffectChangeEvent
                    {
                        effect = effect,
                        target = unit,
                        oldAmount = oldAmount
                    });
                }
            }
            else
            {
                // Adding goes through AddObjStatusEffect, so here listeners can still cancel or
                // change the amount.
                AddObjStatusEffect(target, unit, id, null, amount);
            }
        }
        /// <summary>
        /// Unit form of RemoveAllObjStatusEffects, used when a unit leaves the field.
        /// </summary>
        void RemoveAllStatusEffects(CombatUnit unit)
        {

            RemoveAllObjStatusEffects(unit.statusEffect, unit);
        }

        /// <summary>
        /// Removes from the end with a remove event each; no change or end events are sent.
        /// </summary>
        void RemoveAllObjStatusEffects(RegisteredCallbacks target, CombatUnit unit)
        {
            for (int startingIndex = target.items.Count - 1; startingIndex >= 0; startingIndex--)
            {
                // side effects can invalidate index
                if (startingIndex >= target.items.Count)
                {
                    continue;
                }
                StatusEffect tested = target.items[startingIndex].Item2;
                target.items.RemoveAt(startingIndex);
                
                // Each entry is taken off before its listeners run, so they do not see it in the
                // list.
                events.SendEvent(unit, new StatusEffectRemoveEvent { effect = tested, target = unit });

                tested.Unregister(target, this);
            }

            if (target.items.Count > 0)
            {
                Debug.LogWarning("Removal of status effects added more status effects. Bad game definition");
                foreach (var kv in target.items)
                {
                    var tested = kv.Item2;
                    tested.Unregister(target, this);
                }
                // it is already invalid we can just erase it
                target.items.Clear();
            }
        }

        /// <summary>
        /// Uses AMOUNT_EXPR so effects read AMOUNT from the context, and aims at the call's current
        /// target.
        /// </summary>
        public IEnumerable<AsyncFuncResult> RunEffects(List<AbilityEffect> effects, AbilityInvocation call, Expression.EvalContext context = null)
        {
            return RunEffects(effects, call, AMOUNT_EXPR, call.currentTarget, context);
        }

        /// <summary>
        /// Lazy iterator: nothing runs until it is enumerated, which RunEffectsAsAnimationHandle
        /// does through a combat coroutine. All effects start right away, and the yields only wait
        /// for the blocking ones.
        /// </summary>
        public IEnumerable<AsyncFuncResult> RunEffects(List<AbilityEffect> effects, AbilityInvocation call, Expression amount, CombatUnit target, Expression.EvalContext context = null)
        {
            // A null or empty effect list ends the iterator without yielding.
            if (effects == null)
            {
                yield break;
            }
            else if (effects.Count == 0)
            {
                yield break;
            }

            if (call == null)
            {
                call = new AbilityInvocation(null, target, null);
                call.currentTarget = target;
            }
            if (context == null)
            {
                context = ExpressionContext(call, readOnly: false);
            }

            // TARGET is set on the context returned by SetVarCOW, which the effects below use.
            context = context.SetVarCOW("TARGET", target);

            var blockingAnimations = new List<CombatAnimationHandle>();
            // Effects with no condition, or whose condition gives nonzero, run in list order; each
            // may return a handle to wait on.
            foreach (var subEffect in effects)
            {
                if (subEffect.condition == null || subEffect.condition.Int(context) != 0)
                {
                    var handle = subEffect.Execute(call, this, target, amount, context);
                    if (subEffect.blocking && handle != null)
                    {
                        blockingAnimations.Add(handle);
                    }
                }
            }
            // Waits for the non-looping blocking handles one after another, so the total wait is
            // as long as the slowest of them.
            foreach (var handle in blockingAnimations)
            {
                if (handle.looping) {
                    continue;
                }
                yield return handle.Wait();
            }
            // Looping animations run until the waits end and are then stopped.
            foreach (var handle in blockingAnimations)
            {
                if (handle.looping)
                {
                    handle.Stop();
                }
            }
        }

        /// <summary>
        /// Runs effects as a combat coroutine and returns a manual handle that is finished when the
        /// coroutine ends, so callers can wait on a whole effect list.
        /// </summary>
        public CombatAnimationHandle RunEffectsAsAnimationHandle(List<AbilityEffect> effects, AbilityInvocation call, Expression amount, CombatUnit target, Expression.EvalContext context = null)
        {
            var handle = this.RunEffects(effects, call, amount, target, context: context);
            var handleWait = new CombatAnimationHandle(manual:true);
            // Started with no unit, so RemoveAttachedEvents never matches it; extraDelay -1 runs
            // it up to its first wait at once.
            StartCombatCoroutine(handle.GetEnumerator(), null, call, -1, handleWait);
            return handleWait;
        }

        /// <summary>
        /// Sets health directly with no damage or heal events, then removes the unit if it is no
        /// longer alive.
        /// </summary>
        public void SetUnitHealth(CombatUnit unit, int value)
        {
            if (unit == null)
            {
                return;
            }
            unit.SetHealth(value);
            CheckAndProcessUnitDeath(unit);
        }

        /// <summary>
        /// Damage goes through begin and done events. A null or dead unit and placeholderUnit are
        /// ignored.
        /// </summary>
        public void DamageUnit(CombatUnit unit, int amount, AbilityInvocation call = null)
        {
            if (unit == null || !unit.Alive || unit == placeholderUnit)
            {
                return;
            }

            // Listeners may redirect the damage to another unit and change the amount, or cancel
            // it.
            var eventBegin = new UnitDamageBeginEvent(unit, amount);
            eventBegin.call = call;
            this.events.SendEvent(unit, eventBegin);
            // A redirect, and with it the changed amount, is accepted only when the new unit has
            // health left.
            if (eventBegin.unit != null && eventBegin.unit.health > 0)
            {
                unit = eventBegin.unit;
                amount = eventBegin.amount;
            }
            // Checked after the redirect, so a cancelled redirected hit also does nothing.
            if (eventBegin.canceled)
            {
                return;
            }
            // The uncapped amount is kept for the done event. Example: health 7 and amount 10 deal
            // 7 and report uncappedAmount 10.
            int uncappedAmount = amount;
            // cannot deal damage more than target has health
            amount = Math.Min(unit.health, amount);
            unit.health = Math.Max(0, unit.health - amount);
            var eventDone = new UnitDamageDoneEvent(unit, amount);
            eventDone.call = call;
            eventDone.uncappedAmount = uncappedAmount;
            // The stats update and the death check come after the done event, so its listeners
            // still see the unit on the field.
            this.events.SendEvent(unit, eventDone);

            stats?.UpdateUnit(unit);
            CheckAndProcessUnitDeath(unit);
        }

        /// <summary>
        /// Sets health to 0 with no damage events, then runs the normal death handling.
        /// </summary>
        public void Kill(CombatUnit unit)
        {
            if (unit == null || !unit.Alive)
            {
                return;
            }
            unit.health = 0;
            CheckAndProcessUnitDeath(unit);
        }

        /// <summary>
        /// The units.Contains check ensures a unit's death is handled only once.
        /// </summary>
        void CheckAndProcessUnitDeath(CombatUnit unit)
        {
            if (unit == null)
            {
                return;
            }

            // Dead units still in units are removed; units already removed are skipped.
            if (!unit.Alive && units.Contains(unit))
            {
                ProcessUnitDeath(unit);
            }
        }

        /// <summary>
        /// UnitDyingEvent goes out while the unit is still on the field and UnitDiedEvent after
        /// removal, whose listener recomputes the targeting counts.
        /// </summary>
        void ProcessUnitDeath(CombatUnit unit)
        {
            this.events.SendEvent(unit, new UnitDyingEvent(unit));
            this.RemoveUnit(unit);
            this.events.SendEvent(unit, new UnitDiedEvent(unit));
        }


        /// <summary>
        /// Mirrors DamageUnit, with the same ignore rules, redirect rule and cancel check.
        /// </summary>
        public void HealUnit(CombatUnit unit, int amount, AbilityInvocation call = null)
        {
            if (unit == null || !unit.Alive || unit == placeholderUnit)
            {
                return;
            }
            var eventBegin = new UnitHealBeginEvent(unit, amount);
            eventBegin.call = call;
            this.events.SendEvent(unit, eventBegin);
            if (eventBegin.unit != null && eventBegin.unit.health > 0)
            {
                unit = eventBegin.unit;
                amount = eventBegin.amount;
            }
            if (eventBegin.canceled)
            {
                return;
            }
            int uncappedAmount = amount;
            // Healing is capped at missing health. Example: maxHealth 20, health 15 and a heal of
            // 10 restore 5 and report uncappedAmount 10. No death check follows.
            amount = Math.Min(unit.maxHealth - unit.health, amount);
            unit.health = Math.Min(unit.maxHealth, unit.health + amount);
            var eventDone = new UnitHealDoneEvent(unit, amount);
            eventDone.call = call;
            eventDone.uncappedAmount = uncappedAmount;
            this.events.SendEvent(unit, eventDone);
        }
        /// <summary>
        /// Returns the current tick while the unit holds the turn, the tick of its earliest
        /// scheduled turn otherwise, or -1.
        /// </summary>
        public int NextTurnTick(CombatUnit unit)
        {
            if (nextTurnEvent?.unit == unit)
            {
                return CurrentTick;
            }
            if (TrySearchTurnInTimeline(unit, out var record))
            {
                return record.Key.tick;
            }
            return -1;
        }

        /// <summary>
        /// Turns count as actions, and so do ability coroutines without the Helper tag; coroutines
        /// with no ability do not count, since a null compared with false is not equal.
        /// </summary>
        public bool IsAction(TimelineEvent ev)
        {
            if (ev.type == TimelineEvent.Type.UnitTurn)
            {
                return true;
            } else if (ev.type == TimelineEvent.Type.Coroutine)
            {
                // The tags lookup is not null-guarded; the ?. only covers a missing call or
                // ability.
                return (ev.call?.ability?.tags.Contains("Helper")) == false;
            }
            return false;
        }

        /// <summary>
        /// Earliest tick at which the unit acts: the current tick during its turn, otherwise the
        /// first action in timeline order, or -1. The current tick's queue and the animation
        /// waiters are not looked at.
        /// </summary>
        public int NextActivityTick(CombatUnit unit)
        {
            if (unit == null)
            {
                return -1;
            }
            if (nextTurnEvent?.unit == unit)
            {
                return CurrentTick;
            }
            // Timeline order means the first match is the earliest.
            foreach (var (tm, ev) in this.Timeline)
            {
                if (ev.unit == unit)
                {
                    if (IsAction(ev))
                    {
                        return tm.tick;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Same as NextActivityTick but counted from now; -1 stays -1.
        /// </summary>
        public int NextActivityTickRelative(CombatUnit unit)
        {
            var next = NextActivityTick(unit);
            if (next < 0)
            {
                return -1;
            }

            return next - CurrentTick;
        }

        /// <summary>
        /// Ticks until any action by the side, 0 while it holds the turn if includeCurrentTurn is
        /// set, or -1.
        /// </summary>
        public int NextSideActivityTickRelative(int side, bool includeCurrentTurn)
        {
            if (includeCurrentTurn)
            {
                if (nextTurnEvent?.unit?.side == side)
                {
                    return 0;
                }
            }
            foreach (var (tm, ev) in this.Timeline)
            {
                // Events with no unit also pass, because the ?. gives null and null is not false.
                if (ev.unit?.SideMatches(side) != false)
                {
                    if (IsAction(ev))
                    {
                        return tm.tick - this.currentTick;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// 0 during the unit's turn, ticks until its next scheduled turn, or -1.
        /// </summary>
        public int NextTurnTickRelative(CombatUnit unit)
        {
            if (nextTurnEvent?.unit == unit)
            {
                return 0;
            }
            if (TrySearchTurnInTimeline(unit, out var record))
            {
                return record.Key.tick - CurrentTick;
            }
            return -1;
        }

        /// <summary>
        /// Finds the unit's earliest scheduled UnitTurn; result stays default when none exists.
        /// </summary>
        bool TrySearchTurnInTimeline(CombatUnit unit, out KeyValuePair<TimelineMoment, TimelineEvent> result)
        {
            result = default(KeyValuePair<TimelineMoment, TimelineEvent>);
            foreach (var record in timeline)
            {
                if (record.Value.type == TimelineEvent.Type.UnitTurn && record.Value.unit == unit)
                {
                    result = record;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ticks until the side's next scheduled turn; the active turn is not counted.
        /// </summary>
        public int NextSideTurnTickRelative(int side)
        {
            foreach (var record in timeline)
            {
                if (record.Value.type == TimelineEvent.Type.UnitTurn && record.Value.unit.side == side)
                {
                    return record.Key.tick - currentTick;
                }
            }
            return -1;
        }

        /// <summary>
        /// Unit of the earliest scheduled turn, on any side when side is negative; the active turn
        /// is not counted.
        /// </summary>
        public CombatUnit UnitWithNextTurn(int side = -1){
            foreach (var record in timeline)
            {
                if (record.Value.type == TimelineEvent.Type.UnitTurn)
                {
                    if (side < 0 || record.Value.unit.side == side)
                    {
                        return record.Value.unit;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Returns the depth coordinate x from PositionToColRow.
        /// </summary>
        public int GetRow(int pos)
        {
            return this.PositionToColRow(pos).x;
        }

        /// <summary>
        /// Example: position 3 gives (1,1) and position 2 gives (1,0); a negative position gives
        /// (0,0).
        /// </summary>
        public Vector2Int PositionToColRow(int pos)
        {
            if (pos < 0)
            {
                return Vector2Int.zero;
            }
            // The grid is 2 wide in y, hence the modulo and division by 2.
            int col = pos % 2;
            return new Vector2Int(pos / 2, col);
        }

        /// <summary>
        /// Inverse of PositionToColRow: (1,0) gives 2.
        /// </summary>
        public int ColRowToPosition(Vector2Int pos)
        {
            return pos.y + pos.x * 2;
        }

        /// <summary>
        /// Spawns an encounter unit without scheduling its turn, so turns come from InitTurns or
        /// ScheduleTurn, then applies the setup's AI choice and extra effects.
        /// </summary>
        void AddUnitFromEncounter(CombatUnitSetup setup, int side)
        {
            // Spawning already added the config's initial effects; the setup's effects follow
            // them.
            var unit = SpawnUnit(setup.typeID, side, setup.position, false);
            if (unit != null)
            {
                // An explicit True or False setting overrides the side default set in
                // SpawnUnitImpl; Auto again gives AI to non-player sides.
                if (setup.aiControl != CombatUnitSetup.AiControl.Auto)
                {
                    unit.aiEnabled = setup.aiControl == CombatUnitSetup.AiControl.True;
                } else
                {
                    unit.aiEnabled = side != PLAYER_SIDE;
                }
                if (setup.initialEffects != null && setup.initialEffects.Length > 0)
                {
                    foreach (var sa in setup.initialEffects) {
                        AddStatusEffect(unit, sa.name, null, sa.amount.Int(null, -1, true));
                    }
                }
            }
        }

        /// <summary>
        /// Spawns both sides, or only the enemies with onlyEnemies, then adds the encounter's
        /// systems. Before FinishSetup these systems are only recorded; afterwards they apply at
        /// once.
        /// </summary>
        public void LoadEncounter(CombatEncounter encounter, bool onlyEnemies = false)
        {
            if (!onlyEnemies)
            {
                foreach (var ls in encounter.leftSide)
                {
                    AddUnitFromEncounter(ls, PLAYER_SIDE);
                }
            }
            foreach (var rs in encounter.rightSide)
            {
                AddUnitFromEncounter(rs, ENEMY_SIDE);
            }
            if (encounter.systems != null)
            {
                foreach (var system in encounter.systems)
                {
                    AddSystem(system);
                }
            }
        }

        /// <summary>
        /// Unit on the given side at the given cell, or null; -1 returns null at once.
        /// </summary>
        public CombatUnit UnitAtPos(int side, int position)
        {
            if (position == -1)
            {
                return null;
            }
            foreach (var u in units)
            {
                if (u.side == side && u.position == position)
                {
                    return u;
                }
            }

            return null;
        }

        /// <summary>
        /// True when a unit of the same side stands one cell shallower in the same y.
        /// </summary>
        public bool HasUnitInFront(CombatUnit unit)
        {
            return GetUnitInFront(unit) != null;
        }

        /// <summary>
        /// Same-side unit at y + 1; off-grid gives -1, which UnitAtPos answers with null.
        /// </summary>
        public CombatUnit GetUnitDown(CombatUnit unit)
        {
            if (unit == null)
            {
                return null;
            }
            int pos = GetRelativeVerticalPosition(unit.position, 1);
            return UnitAtPos(unit.side, pos);
        }

        /// <summary>
        /// Checks the cell directly in front of the unit and its vertical neighbours on the same
        /// side for a positive amount of the effect. Example: a unit at 3, which is (1,1), checks
        /// position 1 and, going up, position 0. Front-row units return false.
        /// </summary>
        public bool AnyUnitInFrontHasBuff(CombatUnit backRowUnit, string statusEffectName)
        {
            if (backRowUnit != null)
            {
                int pos = GetPositionInFront(backRowUnit.position);
                if (pos != -1)
                {
                    var unitInFront = UnitAtPos(backRowUnit.side, pos);
                    if (unitInFront != null)
                    {
                        if (unitInFront.StatusAmount(statusEffectName) > 0)
                        {
                            return true;
                        }
                    }

                    // On a grid 2 wide only one of down and up exists, so the whole front row is
                    // covered.
                    int posDown = this.GetRelativeVerticalPosition(pos, 1);
                    if (posDown != -1)
                    {
                        unitInFront = UnitAtPos(backRowUnit.side, posDown);
                        if (unitInFront != null)
                        {
                            if (unitInFront.StatusAmount(statusEffectName) > 0)
                            {
                                return true;
                            }
                        }
                    }

                    int posUp = this.GetRelativeVerticalPosition(pos, -1);
                    if (posUp != -1)
                    {
                        unitInFront = UnitAtPos(backRowUnit.side, posUp);
                        if (unitInFront != null)
                        {
                            if (unitInFront.StatusAmount(statusEffectName) > 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same-side unit one cell closer to the front, or null.
        /// </summary>
        public CombatUnit GetUnitInFront(CombatUnit unit)
        {
            if (unit != null)
            {
                int pos = GetPositionInFront(unit.position);
                if (pos != -1)
                {
                    return UnitAtPos(unit.side, pos);
                }
            }
            return null;
        }

        public bool HasUnitBehind(CombatUnit unit)
        {
            return GetUnitBehind(unit) != null;
        }

        /// <summary>
        /// Same-side unit one cell deeper, or null.
        /// </summary>
        public CombatUnit GetUnitBehind(CombatUnit unit)
        {
            if (unit != null)
            {
                int pos = GetPositionBehind(unit.position);
                if (pos != -1)
                {
                    return UnitAtPos(unit.side, pos);
                }
            }
            return null;
        }

        /// <summary>
        /// Sent for each unit that moved, with the position it left.
        /// </summary>
        public struct UnitMovedEvent
        {

            public int oldPosition;
            public CombatUnit unit;
        }

        /// <summary>
        /// Moves a living unit to newPos, and any unit already there takes the old cell. Each moved
        /// unit gets a UnitMovedEvent, then the FieldChangeEvent makes pending abilities refresh
        /// their targets.
        /// </summary>
        public void SwapPositions(CombatUnit unit, int newPos)
        {
            if (unit == null || !unit.Alive)
            {
                return;
            }
            if (unit.position == newPos)
            {
                return;
            }
            int oldPosition = unit.position;
            // Looked up before the move, so the unit being moved is not found at its own new cell.
            var other = this.UnitAtPos(unit.side, newPos);
            unit.position = newPos;
            if (other != null)
            {
                other.position = oldPosition;
            }

            events.SendEvent(unit, new UnitMovedEvent { oldPosition = oldPosition , unit = unit});
            if (other != null)
            {
                events.SendEvent(unit, new UnitMovedEvent { oldPosition = newPos, unit = other });
            }
            events.SendEvent(this, new FieldChangeEvent());
        }

        /// <summary>
        /// Retargets every slot pointing at from to to; a null to leaves the call unchanged.
        /// </summary>
        public void ChangeAllTargetInstances(AbilityInvocation call, CombatUnit from, CombatUnit to)
        {
            if (to == null)
            {
                return;
            }

            for (int t = 0; t < call.targets.Count; t++)
            {
                if (call.targets[t] == from)
                {
                    call.targets[t] = to;
                }
            }
        }
        /// <summary>
        /// Points every slot at to and keeps the count, so an ability with three targets would hit
        /// to three times.
        /// </summary>
        public void ChangeAllTargets(AbilityInvocation call, CombatUnit to)
        {
            if (to == null)
            {
                return;
            }
            for (int t = 0; t < call.targets.Count; t++)
            {
                call.targets[t] = to;
            }
        }

        /// <summary>
        /// Only CommonStatusEffectConfig with a positive maxValue limits use; at or above that cap
        /// the effect cannot be added.
        /// </summary>
        public bool CouldUseEffect(CombatUnit target, StatusEffectConfig effectConfig)
        {
            if (target == null || effectConfig == null)
            {
                return false;
            }

            if (effectConfig is CommonStatusEffectConfig cfg)
            {
                if (cfg.maxValue > 0)
                {
                    if (target.StatusAmount(effectConfig.id) >= cfg.maxValue)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Focus buffs from the unit's config that are not yet at their cap.
        /// </summary>
        public List<StatusEffectConfig> PotentialFocusBuffs(CombatUnit unit)
        {
            var list = new List<StatusEffectConfig>();
            if (unit.config != null)
            {
                foreach (var cfgId in unit.config.focusBuffs)
                {
                    // The indexer throws KeyNotFoundException for an id missing from data.
                    var cfg = data.StatusEffectById[cfgId];
                    if (CouldUseEffect(unit, cfg))
                    {
                        list.Add(cfg);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Spends 4 focus by raising cw.focus_activated by 4, and adds one stack of the chosen buff
        /// when one is given. Example: total 9 and activated 4 leave 5 available, so the buff
        /// applies and activated becomes 8.
        /// </summary>
        public void UseFocusBuf(CombatUnit unit, StatusEffectConfig effect)
        {
            // With less than 4 available nothing happens, not even the buff.
            if (unit.StatusAmount("cw.focus_total") - unit.StatusAmount("cw.focus_activated") < 4)
            {
                return;
            }

            if (effect != null)
            {
                AddStatusEffect(unit, effect.id, null, 1);
            }

            AddStatusEffect(unit, "cw.focus_activated", null, 4);
        }

        /// <summary>
        /// Available focus is cw.focus_total minus cw.focus_activated.
        /// </summary>
        public static long FocusAvailable(CombatUnit unit)
        {
            return unit.StatusAmount("cw.focus_total") - unit.StatusAmount("cw.focus_activated");
        }

        public static bool FocusBuffAvailable(CombatUnit unit)
        {
            return FocusAvailable(unit) >= 4;
        }

        /// <summary>
        /// Earliest scheduled turn record of the unit, or null.
        /// </summary>
        KeyValuePair<TimelineMoment, TimelineEvent>? NextTurnEvent(CombatUnit unit)
        {
            foreach (var record in timeline)
            {
                if (record.Value.type == TimelineEvent.Type.UnitTurn && record.Value.unit == unit)
                {
                    return record;
                }
            }

            return null;
        }

        /// <summary>
        /// For every unit on the field, counts the pending ability coroutines aimed at it, split
        /// into enemy and friendly users, and writes the counts into the cw.enemies_targeting and
        /// cw.friendly_targeting effects. Does nothing if data lacks either effect.
        /// </summary>
        public void RecalculateTargetingCounts()
        {
            if (!this.data.StatusEffectById.ContainsKey("cw.enemies_targeting") || !this.data.StatusEffectById.ContainsKey("cw.friendly_targeting"))
            {
                return;
            }

            foreach (var unit in this.units)
            {
                int targeting = 0;
                int targetingFriendly = 0;
                // Scans realtime waiters, animation waiters and the timeline; the current tick's
                // queue is not scanned, so the counts cost units times events.
                foreach (var tev in AllTimeLineEvents())
                {
                    if (tev.type != TimelineEvent.Type.Coroutine)
                    {
                        continue;
                    }
                    if (tev.unit == null)
                    {
                        continue;
                    }

                    if (tev.call?.ability != null)
                    {
                        if (tev.call.targets?.Contains(unit) != true)
                        {
                            continue;
                        }

                        // Self-only abilities and Helper abilities do not count as targeting.
                        if (tev.call.ability.targets == AllowedTargets.Self)
                        {
                            continue;
                        }

                        if (tev.call.ability != null)
                        {
                            if (tev.call.ability.tags.Contains("Helper"))
                            {
                                continue;
                            }
                        }

                        // A call without a user lands in the enemy count, because its null side
                        // never equals the unit's side.
                        if (tev.call?.user?.side == unit.side)
                        {
                            targetingFriendly++;
                        }
                        else
                        {
                            targeting++;
                        }
                    }
                }

                // The enemy count always sends a change event, even when unchanged; the friendly
                // count only when it changes. A count of 0 removes a removeOn0 effect.
                this.SetStatusAmount(unit, "cw.enemies_targeting", (int)targeting, skipUnchanged: false);
                this.SetStatusAmount(unit, "cw.friendly_targeting", (int)targetingFriendly, skipUnchanged: true);
            }
        }

        /// <summary>
        /// Refreshes the targets of the ability coroutines on the timeline, then recounts;
        /// coroutines waiting on realtime or animations keep their targets.
        /// </summary>
        public void RecalculateAllAbilityTargets()
        {
            foreach (var (tm, ev) in this.Timeline)
            {
                if (ev.type == TimelineEvent.Type.Coroutine)
                {
                    if (ev.call?.ability != null)
                    {
                        ev.call.RefreshTargets(this);
                    }
                }
            }

            RecalculateTargetingCounts();
        }

        /// <summary>
        /// Runs on every FieldChangeEvent: added, removed or moved units.
        /// </summary>
        void FieldChangedListener(object sender, FieldChangeEvent ev)
        {
            RecalculateAllAbilityTargets();
        }

        /// <summary>
        /// Hooks the spawned unit's stat changes.
        /// </summary>
        void UnitSpawnedListener(object sender, CombatUnitSpawnEvent ev)
        {
            ev.unit.StatChanged += UnitStatChangedListener;
        }
        /// <summary>
        /// Re-sends a unit's stat change as UnitStatChangedEvent on the observer engine.
        /// </summary>
        void UnitStatChangedListener(CombatUnit unit, string name, int change)
        {

            this.events.SendEvent(unit, new UnitStatChangedEvent { unit = unit, statName = name, change = change });
        }

        /// <summary>
        /// Shift by key; a key not in the timeline does nothing.
        /// </summary>
        public void ShiftTimelineEvent(TimelineMoment timelineMoment, int amount, CombatUnit shifter = null, TimelineShiftGroup shiftGroup = null)
        {
            if (!Timeline.TryGetValue(timelineMoment, out TimelineEvent timelineEvent))
            {
                return;
            }
            ShiftTimelineEvent(timelineMoment, timelineEvent, amount, shifter, shiftGroup);
        }
        /// <summary>
        /// Finds the event's key with a linear scan; an event not on the timeline does nothing.
        /// </summary>
        public void ShiftTimelineEvent(TimelineEvent timelineEvent, int amount, CombatUnit shifter = null, TimelineShiftGroup shiftGroup = null)
        {
            KeyValuePair<TimelineMoment, TimelineEvent> timelineRecord = default(KeyValuePair<TimelineMoment, TimelineEvent>);
            bool recordFound = false;
            foreach ( var rec in Timeline) { 
                if (rec.Value == timelineEvent)
                {
                    timelineRecord = rec;
                    recordFound = true;
                    break;
                }
            }
            if (!recordFound)
            {
                return;
            }
            ShiftTimelineEvent(timelineRecord, amount, shifter, shiftGroup);
        }
        /// <summary>
        /// Forwards the record's key and event.
        /// </summary>
        public void ShiftTimelineEvent(KeyValuePair<TimelineMoment, TimelineEvent> timelineRecord, int amount, CombatUnit shifter = null, TimelineShiftGroup shiftGroup = null)
        {
            ShiftTimelineEvent(timelineRecord.Key, timelineRecord.Value, amount, shifter, shiftGroup);
        }
        /// <summary>
        /// Moves a timeline event by amount ticks, but never before the current tick. The event
        /// gets a new key with a fresh counter, so among events of the same tick it is placed as if
        /// newly added. The shift group and observers receive a shift-done event with the effective
        /// amount.
        /// </summary>
        public void ShiftTimelineEvent(TimelineMoment timeLineMoment, TimelineEvent timelineEvent, int amount, CombatUnit shifter = null, TimelineShiftGroup shiftGroup = null)
        {
            if (!Timeline.ContainsKey(timeLineMoment))
            {
                return;
            }
            Timeline.Remove(timeLineMoment);

            int endTick = timeLineMoment.tick + amount;
            // Example: an event at tick 12 with currentTick 10 and amount -5 would land at 7; it
            // is clamped to 10, so delay is 0 and the reported amount is -2.
            endTick = Math.Max(endTick, CurrentTick);
            int delay = endTick - CurrentTick;
            amount = endTick - timeLineMoment.tick;

            // Rescheduling with delay 0 lets an instant ability receive the negated counter again.
            AddTimelineEvent(delay, timelineEvent);

            var shiftEvent = new TimeLineShiftDoneEvent()
            {
                timelineEvent = timelineEvent,
                unit = timelineEvent.unit,
                call = timelineEvent.call,
                shifter = shifter,
                amount = amount,
                startTick = timeLineMoment.tick,
                endTick = endTick,
            };
            // The group marks whether this is the unit's first shift in the group before observers
            // see the event.
            shiftGroup?.ProcessShiftDoneEvent(shiftEvent);
            events.SendEvent(timelineEvent.unit, shiftEvent);
        }

        /// <summary>
        /// Reschedules to an absolute number of ticks from now, clamped at 0. Example: an event at
        /// 15 with currentTick 10 and amount 2 moves to 12, and the reported amount is -3.
        /// </summary>
        public void SetTimelineEventTime(TimelineMoment timeLineMoment, TimelineEvent timelineEvent, int amount, CombatUnit shifter = null, TimelineShiftGroup shiftGroup = null)
        {
            if (!Timeline.ContainsKey(timeLineMoment))
            {
                return;
            }
            Timeline.Remove(timeLineMoment);

            // A negative amount becomes 0, which means the current tick.
            int valueFrom = Math.Max(0, amount);
            int endTick = CurrentTick + valueFrom;
            amount = endTick - timeLineMoment.tick;

            AddTimelineEvent(valueFrom, timelineEvent);

            var shiftEvent = new TimeLineShiftDoneEvent()
            {
                timelineEvent = timelineEvent,
                unit = timelineEvent.unit,
                call = timelineEvent.call,
                shifter = shifter,
                amount = amount,
                startTick = timeLineMoment.tick,
                endTick = endTick,
            };
            shiftGroup?.ProcessShiftDoneEvent(shiftEvent);
            events.SendEvent(timelineEvent.unit, shiftEvent);
        }

        /// <summary>
        /// The active turn is not on the timeline, so shifting it changes the unit's tickWait,
        /// which FinishTurnInternal uses to reschedule. An in-turn DoMove made later in the same
        /// turn sets tickWait again.
        /// </summary>
        public void ShiftCurrentTurnWaitTime(int amount, CombatUnit shifter = null, TimelineShiftGroup shiftGroup = null)
        {
            if ( CurrentTurnEvent == null)
            {
                return;
            }

            CombatUnit unit = CurrentTurnEvent.unit;
            // Example: tickWait 8 and amount -3 give 5; the event reports 5, the new wait, as its
            // amount.
            int valueFrom = Math.Max(0, unit.tickWait + amount);
            int endTick = CurrentTick + valueFrom;

            unit.tickWait = valueFrom;

            // Local helper shared by the shift-done reporting; it is called only for the turn's
            // own unit.
            void sendEvents(CombatUnit otherUnit)
            {
                var shiftEvent = new TimeLineShiftDoneEvent()
                {
                    timelineEvent = CurrentTurnEvent,
                    unit = unit,
                    call = CurrentTurnEvent.call,
                    shifter = shifter,
                    amount = valueFrom,
                    startTick = CurrentTick,
                    endTick = endTick
                };
                shiftGroup?.ProcessShiftDoneEvent(shiftEvent);
                events.SendEvent(otherUnit, shiftEvent);
            }
            sendEvents(unit);
        }

        /// <summary>
        /// Sets the active turn's wait to an absolute value of at least 0; as with the shift, a
        /// later in-turn DoMove sets it again.
        /// </summary>
        public void SetCurrentTurnWaitTime(int amount, CombatUnit shifter = null, TimelineShiftGroup shiftGroup = null)
        {
            if (CurrentTurnEvent == null)
            {
                return;
            }

            CombatUnit unit = CurrentTurnEvent.unit;
            int valueFrom = Math.Max(0, amount);
            int endTick = CurrentTick + valueFrom;
            // The reported amount is the change. Example: tickWait 8 set to 3 reports -5.
            amount = valueFrom - unit.tickWait;

            unit.tickWait = valueFrom;

            void sendEvents(CombatUnit otherUnit)
            {
                var shiftEvent = new TimeLineShiftDoneEvent()
                {
                    timelineEvent = CurrentTurnEvent,
                    unit = unit,
                    call = CurrentTurnEvent.call,
                    shifter = shifter,
                    amount = amount,
                    startTick = CurrentTick,
                    endTick = endTick
                };
                shiftGroup?.ProcessShiftDoneEvent(shiftEvent);
                events.SendEvent(otherUnit, shiftEvent);
            }
            sendEvents(unit);
        }

        /// <summary>
        /// Tracks which units have already been shifted, so each shift-done event can say whether
        /// it is the unit's first in this group; Reset starts a new group.
        /// </summary>
        public class TimelineShiftGroup
        {
            HashSet<CombatUnit> shifted = new HashSet<CombatUnit>();
            public void ProcessShiftDoneEvent(TimeLineShiftDoneEvent ev)
            {
                // first is true only the first time a given unit is seen by this group.
                ev.first = !shifted.Contains(ev.unit);
                shifted.Add(ev.unit);
            }

            public void Reset()
            {
                shifted.Clear();
            }
        }

        /// <summary>
        /// Shifts the target's earliest scheduled turn by dTick through CombatScriptExtra, or, when
        /// the target holds the active turn instead, shifts its current wait. With force false,
        /// CombatScriptExtra.SendTimelineShiftEvents is called before the shift.
        /// </summary>
        public void ShiftNextTurn(CombatUnit target, int dTick, bool force = true, CombatUnit shifter = null, TimelineShiftGroup shiftGroup =null)
        {
            if (target == null)
            {
                return;
            }

            var ops = new List<CombatScriptExtra.TimelineShiftEntry>();
            // Only the first UnitTurn of the target is taken; its coroutines are not shifted.
            foreach (var opt in Timeline)
            {
                if (opt.Value.unit == target)
                {
                    if (opt.Value.type == TimelineEvent.Type.UnitTurn)
                    {
                        ops.Add(new CombatScriptExtra.TimelineShiftEntry {
                            moment = opt.Key,
                            ev = opt.Value,
                            amount = dTick
                        });
                        break;
                    }
                }
            }
            // The active-turn path passes no shifter to ShiftCurrentTurnWaitTime.
            if (ops.Count == 0 )
            {
                if( CurrentTurnEvent?.unit == target)
                {
                    ShiftCurrentTurnWaitTime(dTick, null, shiftGroup);
                    return;
                }
            }

            // force decides only whether the events are sent first; the shift call below runs
            // either way.
            if (!force)
            {
                CombatScriptExtra.SendTimelineShiftEvents(this, ops);
            }

            CombatScriptExtra.ShiftListOfTimelineEvents(this, ops, shifter, shiftGroup);
        }

        /// <summary>
        /// Asks listeners of both units whether the swap may happen; one event object goes first to
        /// a and then to b, and a cancel from either stops the swap.
        /// </summary>
        bool SendTimelineSwapEvents(CombatUnit a, CombatUnit b)
        {
            var shiftEvent = new TimeLineShiftEvent()
            {
                unit = a,
                first = true,
            };
            events.SendEvent(a, shiftEvent);
            if (shiftEvent.Canceled)
            {
                return false;
            }
            // b's listeners see the object as a's listeners left it, apart from the unit.
            shiftEvent.unit = b;
            events.SendEvent(b, shiftEvent);
            if (shiftEvent.Canceled)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exchanges when two units act next. If either holds the active turn, a becomes that unit:
        /// b's scheduled turn moves to the active turn's tick, and a's wait is set to b's old
        /// distance. Otherwise the two scheduled turn events trade keys.
        /// </summary>
        public void SwapTurns(CombatUnit a, CombatUnit b, TimelineShiftGroup shiftGroup=null)
        {
            if (a == null || b == null || a == b)
            {
                return;
            }

            // Swapping makes a the active unit whenever one of the two holds the turn.
            if (nextTurnEvent?.unit == b)
            {
                (a, b) = (b, a);
            }

            shiftGroup ??= new TimelineShiftGroup();
            // Active-turn case: b must have a scheduled turn, or nothing changes.
            if (nextTurnEvent?.unit == a) {
                var anotherEvOpt = NextTurnEvent(b);
                if (anotherEvOpt == null)
                {
                    return;
                }
                var anotherEvRecord = anotherEvOpt.Value;
                var anotherMoment = anotherEvRecord.Key;
                var anotherEv = anotherEvRecord.Value;
                if (!SendTimelineSwapEvents(a,b)) { 
                    return;
                }

                // Example: currentTick 10 and b due at 16 give a tickWait 6, so when a's turn
                // finishes it returns at 16; an in-turn DoMove made afterwards sets tickWait
                // again.
                a.tickWait = anotherMoment.tick - this.CurrentTick;
                timeline.Remove(anotherMoment);
                // b's event is re-keyed at the active turn's recorded tick, with the current tick
                // as the second key value, so it comes up as soon as a's turn ends.
                timeline.Add(new TimelineMoment(nextTurnMoment.tick, currentTick), anotherEv);
                var shiftEvent = new TimeLineShiftDoneEvent()
                {
                    timelineEvent = anotherEv,
                    unit = anotherEv.unit,
                    call = anotherEv.call,
                    shifter = null,
                    amount = -a.tickWait,
                    startTick = anotherMoment.tick,
                    endTick = this.CurrentTick,
                };
                shiftGroup?.ProcessShiftDoneEvent(shiftEvent);
                events.SendEvent(b, shiftEvent);

                return;
            }

            // Scheduled case: both units need a scheduled turn, or nothing changes.
            var evOpt = NextTurnEvent(a);
            var anotherEvOpt2 = NextTurnEvent(b);
            if (evOpt == null || anotherEvOpt2 == null)
            {
                return;
            }

            var evRecord = evOpt.Value;
            var anotherRecord = anotherEvOpt2.Value;

            if (!SendTimelineSwapEvents(a, b))
            {
                return;
            }

            // Both keys are removed before either is added back, because Add would throw on a key
            // that is still present.
            timeline.Remove(evRecord.Key);
            timeline.Remove(anotherRecord.Key);

            timeline.Add(evRecord.Key, anotherRecord.Value);
            timeline.Add(anotherRecord.Key, evRecord.Value);

            // Reports each moved event with its new key and its original tick; shiftGroup cannot
            // be null here because it was defaulted above.
            void sendEvents(TimelineEvent shift, TimelineMoment to, int amount, CombatUnit unit)
            {
                var shiftEvent = new TimeLineShiftDoneEvent();
                shiftEvent.Setup(shift, to, amount, null);
                shiftGroup.ProcessShiftDoneEvent(shiftEvent);
                events.SendEvent(unit, shiftEvent);
            }

            sendEvents(evRecord.Value, anotherRecord.Key, evRecord.Key.tick, a);
            sendEvents(anotherRecord.Value, evRecord.Key, anotherRecord.Key.tick, b);
        }

    }
}
