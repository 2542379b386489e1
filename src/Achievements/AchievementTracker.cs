/*
 * Listens to gameplay events through ObserverEngineG and turns them into achievement completions
 * or progress updates on an AchievementWrapper built from CONFIG and an AchievementState.
 * Setup(slot) binds the tracker to a save slot's achievement state, and handlers that call
 * FallbackSetup first create an in-memory state if nothing was bound yet. Lasting progress goes
 * through the wrapper into state.progression. state.tempCounters holds tallies that OnCombatStart
 * wipes, so counter goals such as three redirected-damage kills must happen within one combat.
 * Game-event listeners follow OnEnable/OnDisable, while the scene-load stat push follows
 * Start/OnDestroy.
 */
using System.Collections.Generic;
using System.Linq;
using NorviVan.Memorabilia;
using static NorviVan.UI.AbilityUpgradeWindow;
using UnityEngine.SceneManagement;

namespace NorviVan.Achievements
{
    public class AchievementTracker : PersistentSingleton<AchievementTracker>
    {
        /// <summary>
        /// Memorabilia group ids checked by CheckFullStory; the array length sets TheFullStory's
        /// max, so with 13 ids the stat runs from 0 to 13.
        /// </summary>
        public static readonly string[] FULL_STORY_GROUPS =
        {
            "beate_story", "dzintars_story", "eliza_story", "janis_story", "maksim_story", "samanta_story",
            "spriditis_story", "viktorija_story", "zigmars_story", "anna_story", "dmitry_story", "inese_story",
            "katerina_story"
        };

        /// <summary>
        /// GetAchievement reads entries back with (int)type as the index, so each entry must sit at
        /// the position of its AchieveType value, and a new enum value needs its entry at the
        /// matching slot.
        /// </summary>
        public static readonly AchievementsSet CONFIG = new AchievementsSet
        {
            achievements = new AchievementConfig[]
            {
                new AchievementConfig(AchieveType.Houndwalker, "beat_houndwalker"),
                new AchievementConfig(AchieveType.Mutantmother, "beat_mutantmother"),
                new AchievementConfig(AchieveType.Legion, "beat_legion"),
                new AchievementConfig(AchieveType.Silhouette, "beat_silhouette"),
                new AchievementConfig(AchieveType.StoriesFromTheOutbreak, "stories_from_the_outbreak"),
                new AchievementConfig(AchieveType.HalfCountryHere, "half_the_contry_here"),
                new AchievementConfig(AchieveType.LeaveNoOneBehind, "leave_no_one_behind"),
                new AchievementConfig(AchieveType.PutVejini, "put_vejini", max: 13),
                new AchievementConfig(AchieveType.TheFullStory, "the_full_story", max: FULL_STORY_GROUPS.Length),
                new AchievementConfig(AchieveType.Challenge1, "challenge1"),
                new AchievementConfig(AchieveType.Challenge2, "challenge2"),
                new AchievementConfig(AchieveType.Challenge3, "challenge3"),
                new AchievementConfig(AchieveType.Challenge4, "challenge4"),
                new AchievementConfig(AchieveType.Challenge5, "challenge5"),
                new AchievementConfig(AchieveType.DecisivePumeling, "decisive_pumeling", max: 200),
                new AchievementConfig(AchieveType.HeRemainedUnbroken, "he_remained_unbroken"),
                new AchievementConfig(AchieveType.GunFightsAndExplosions, "gunfights_and_explosions", max: 14),
                new AchievementConfig(AchieveType.NoPlan, "no_plan", max: 50),
                new AchievementConfig(AchieveType.LifeOfHelpingOthers, "life_of_helping_others", max: 30),
                new AchievementConfig(AchieveType.DontLoseYourHead, "dont_lose_your_head"),
                new AchievementConfig(AchieveType.LookUponMyArt, "look_upon_my_art"),
                new AchievementConfig(AchieveType.FeelingAlive, "feeling_alive", max: 200),
                new AchievementConfig(AchieveType.Nyoom, "nyoom"),
                new AchievementConfig(AchieveType.MothersSmile, "mothers_smile", max: 200),
                new AchievementConfig(AchieveType.DeepRoar, "deep_roar"),
                new AchievementConfig(AchieveType.TheNewLandUnderGod, "the_new_land_under_god"),
                new AchievementConfig(AchieveType.Heartbreak, "heartbreak"),
                new AchievementConfig(AchieveType.NeverGiveUp, "never_give_up"),
                new AchievementConfig(AchieveType.Eternity, "eternity"),
                new AchievementConfig(AchieveType.Grindset, "grindset"),
                new AchievementConfig(AchieveType.FinalForm, "final_form"),
                new AchievementConfig(AchieveType.UnityForPiece, "unity_for_piece"),
                new AchievementConfig(AchieveType.Gallows, "gallows"),
                new AchievementConfig(AchieveType.BrilliantLeader, "brilliant_leader"),
                new AchievementConfig(AchieveType.ForbiddenCorners, "forbidden_corners"),
                new AchievementConfig(AchieveType.Entertainer, "entertainer"),
                new AchievementConfig(AchieveType.Abomination, "abomination"),
            }
        };

        /// <summary>
        /// These thresholds are compared directly in the handlers below rather than through a stat
        /// max in CONFIG.
        /// </summary>
        private const int NYOOM_REQUIREMENT = 10;
        private const int DEEP_ROAR_REQUIREMENT = 15;
        private const int NEW_LAND_PLAGUE_REQUIREMENT = 3;
        private const int HEARTBREAK_REQUIREMENT = 20;
        private const int ETERNITY_REQUIREMENT = 120;
        private const int GRINDSET_REQUIREMENT = 3;

        /// <summary>
        /// Root event ids are matched against MapEventDone.rootEvent, and step ids against
        /// MapEventStepDone.id.
        /// </summary>
        public static class ReferencedEventSteps
        {
            public static readonly string HOUNDWALKER = "houndwalkerEvent";
            public static readonly string MUTANTMOTHER = "mutantmotherEvent";
            public static readonly string LEGION = "legionEvent";
            public static readonly string SILHOUETTE = "silhouetteEvent";
        
            public static readonly string LYNCHING_DONE1 = "cw.lynching.ach_marker1";

            public static readonly string JAUNZEMIS_EVENT = "cw.jaunzems";
            public static readonly string JAUNZEMIS_EVENT_JOIN_BRANCH = "cw.jaunzems.join_text";

            public static readonly string HOSPITAL_MUTANTMOTHER_DONE = "hospitalMutantmotherAftermath";

            public static readonly string WAGER_3_DONE = "wagerAftermath3";

            public static readonly string KILL_DANIEL = "cw.abomination.kill";
            
            public static string ENDING = "gameOverFerry";
        }

        /// <summary>
        /// Lists the 13 starting characters; CheckPutVejini counts how many carry a survivor_saved
        /// story flag, which matches PutVejini's max of 13.
        /// </summary>
        public static readonly HashSet<string> INITIAL_CHARS = new HashSet<string>
            { "cw.axe_person", "cw.char_bat", "cw.char_chainsaw", "cw.doctor", "cw.char_status_effect_fists",
                "cw.katana", "cw.char_pistol", "cw.char_poison", "cw.char_rifle", "cw.char_riot_shield",
                "cw.char_shovel", "cw.char_student", "cw.char_tire_iron", };

        public AchievementWrapper achievementWrapper;

        /// <summary>
        /// Set by Setup or created by FallbackSetup; it holds the tempCounters, survivorsEscaped
        /// and progression data that the handlers and the wrapper use.
        /// </summary>
        private AchievementState state;

        /// <summary>
        /// These complete when a whole map event with this root id finishes, while
        /// EVENT_STEP_ACHIEVEMENTS fire on a single step. Mutantmother and BrilliantLeader appear
        /// in both maps, so either path completes them.
        /// </summary>
        public static readonly Dictionary<string, AchieveType> EVENT_ACHIEVEMENTS = new Dictionary<string, AchieveType>
        {
            { ReferencedEventSteps.HOUNDWALKER, AchieveType.Houndwalker },
            { ReferencedEventSteps.MUTANTMOTHER, AchieveType.Mutantmother },
            { ReferencedEventSteps.LEGION, AchieveType.Legion },
            { ReferencedEventSteps.SILHOUETTE, AchieveType.Silhouette },
            { ReferencedEventSteps.JAUNZEMIS_EVENT, AchieveType.BrilliantLeader },
        };

        public static readonly Dictionary<string, AchieveType> EVENT_STEP_ACHIEVEMENTS =
            new Dictionary<string, AchieveType>
            {
                { ReferencedEventSteps.HOSPITAL_MUTANTMOTHER_DONE, AchieveType.Mutantmother },
                { ReferencedEventSteps.WAGER_3_DONE, AchieveType.Entertainer },
                { ReferencedEventSteps.KILL_DANIEL, AchieveType.Abomination },

                { ReferencedEventSteps.LYNCHING_DONE1, AchieveType.Gallows },
                { ReferencedEventSteps.JAUNZEMIS_EVENT_JOIN_BRANCH, AchieveType.BrilliantLeader },
            };

        /// <summary>
        /// OnRunFinished indexes this array by ascension level minus one.
        /// </summary>
        private static readonly AchieveType[] ASCENSION_ACHIEVEMENTS = new[]
        {
            AchieveType.Challenge1, AchieveType.Challenge2, AchieveType.Challenge3, AchieveType.Challenge4,
            AchieveType.Challenge5,
        };

        /// <summary>
        /// Replaces any fallback state and wrapper with the slot's saved state; anything recorded
        /// in a fallback state before this call is not carried over.
        /// </summary>
        public void Setup(SaveSlot slot)
        {
            state = slot.achievements;
            achievementWrapper = new AchievementWrapper(state.progression, CONFIG);
        }

        /// <summary>
        /// Lets handlers that fire before Setup still find a state and wrapper; the early return
        /// keeps an already bound state from being replaced.
        /// </summary>
        private void FallbackSetup()
        {
            if (state != null)
            {
                return;
            }

            state = new AchievementState();
            achievementWrapper = new AchievementWrapper(state.progression, CONFIG);
        }

        private void Start()
        {
            // The scene-load subscription is tied to Start/OnDestroy, unlike the game-event
            // listeners, which follow enable and disable.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnEnable()
        {
            ObserverEngineG.Events.AddListener<MapEventDone>(OnEventDone);
            ObserverEngineG.Events.AddListener<MapEventStepDone>(OnEventStepDone);
            ObserverEngineG.Events.AddListener<MemoribiliaChanged>(OnMemoribiliaChange);
            ObserverEngineG.Events.AddListener<RunFinishedEvent>(OnRunFinished);
            ObserverEngineG.Events.AddListener<UnitDamageDoneEvent>(OnUnitDamageDone);
            ObserverEngineG.Events.AddListener<CombatStartEvent>(OnCombatStart);
            ObserverEngineG.Events.AddListener<UnitStatChangedEvent>(OnUnitStatChanged);
            ObserverEngineG.Events.AddListener<StatChangedMap>(OnUnitStatChangedMap);
            ObserverEngineG.Events.AddListener<StatusEffectChangeEvent>(OnStatusEffectChange);
            ObserverEngineG.Events.AddListener<AbilityUseEvent>(OnAbilityUse);
            ObserverEngineG.Events.AddListener<UnitDiedEvent>(OnUnitDied);
            ObserverEngineG.Events.AddListener<TimeLineShiftDoneEvent>(OnTimelineShiftDone);
            ObserverEngineG.Events.AddListener<AbilityUpgradeFinished>(OnAbilityUpgradeFinished);
            ObserverEngineG.Events.AddListener<AbilityUseEvent>(OnAbilityUsed);

            // OnTurnStart resets the LookUponMyArt tally and OnTurnEnd checks it, which brackets
            // the pistol character's turn.
            ObserverEngineG.Events.AddListener<TurnStartEvent>(OnTurnStart, 95);
            ObserverEngineG.Events.AddListener<TurnEndEvent>(OnTurnEnd, 105);
        }

        private void OnDisable()
        {
            // The null-conditional skips removal when EventsDontCreate yields null, so disabling
            // does not throw when no event hub exists.
            ObserverEngineG.EventsDontCreate?.RemoveListener<MapEventDone>(OnEventDone);
            ObserverEngineG.EventsDontCreate?.RemoveListener<MapEventStepDone>(OnEventStepDone);
            ObserverEngineG.EventsDontCreate?.RemoveListener<MemoribiliaChanged>(OnMemoribiliaChange);
            ObserverEngineG.EventsDontCreate?.RemoveListener<RunFinishedEvent>(OnRunFinished);
            ObserverEngineG.EventsDontCreate?.RemoveListener<UnitDamageDoneEvent>(OnUnitDamageDone);
            ObserverEngineG.EventsDontCreate?.RemoveListener<CombatStartEvent>(OnCombatStart);
            ObserverEngineG.EventsDontCreate?.RemoveListener<UnitStatChangedEvent>(OnUnitStatChanged);
            ObserverEngineG.EventsDontCreate?.RemoveListener<StatChangedMap>(OnUnitStatChangedMap);
            ObserverEngineG.EventsDontCreate?.RemoveListener<StatusEffectChangeEvent>(OnStatusEffectChange);
            ObserverEngineG.EventsDontCreate?.RemoveListener<AbilityUseEvent>(OnAbilityUse);
            ObserverEngineG.EventsDontCreate?.RemoveListener<UnitDiedEvent>(OnUnitDied);
            ObserverEngineG.EventsDontCreate?.RemoveListener<TimeLineShiftDoneEvent>(OnTimelineShiftDone);
            ObserverEngineG.EventsDontCreate?.RemoveListener<AbilityUpgradeFinished>(OnAbilityUpgradeFinished);
            ObserverEngineG.EventsDontCreate?.RemoveListener<AbilityUseEvent>(OnAbilityUsed);

            ObserverEngineG.EventsDontCreate?.RemoveListener<TurnStartEvent>(OnTurnStart);
            ObserverEngineG.EventsDontCreate?.RemoveListener<TurnEndEvent>(OnTurnEnd);
        }

        /// <summary>
        /// Runs when the ending event finishes, and only for main-campaign sessions with unlocks
        /// active. For example, a survivors_saved flag of 3 completes only StoriesFromTheOutbreak,
        /// a value of 7 or more also completes HalfCountryHere, and a missing flag reads as 0 and
        /// completes neither.
        /// </summary>
        private void EndingAchievements()
        {
            GameSession gs = SessionRuntime.instance.SaveSlot.session;
            if (gs.UnlocksActive() && gs.IsMainCampaign())
            {
                if (gs.storyFlags.GetValueOrDefault("cw.survivors_saved") > 0)
                {
                    achievementWrapper.Complete(AchieveType.StoriesFromTheOutbreak);
                }

                if (gs.storyFlags.GetValueOrDefault("cw.survivors_saved") >= 7)
                {
                    achievementWrapper.Complete(AchieveType.HalfCountryHere);
                }

                // Requires that no team member is left inactive at the ending.
                if (gs.inactiveTeamMembers.Count == 0)
                {
                    achievementWrapper.Complete(AchieveType.LeaveNoOneBehind);
                }

                // Refreshes the PutVejini stat from the per-character survivor flags.
                CheckPutVejini();
            }
        }

        private void OnRunFinished(object sender, RunFinishedEvent e)
        {
            FallbackSetup();

            SaveSlot slot = SessionRuntime.instance.SaveSlot;
            GameSession gs = slot.session;
            if (gs.IsMainCampaign() && gs.MainAchievementsActive() &&
                e.result == UI.JournalScroller.GameOverResult.Win)
            {
                // Completes every challenge up to the slot's ascension, capped by the array
                // length: ascension 3 completes Challenge1 to Challenge3, ascension 7 stops after
                // Challenge5, and ascension 0 completes none.
                for (var i = 1; i <= slot.ascension && i - 1 < ASCENSION_ACHIEVEMENTS.Length; i++)
                {
                    achievementWrapper.Complete(ASCENSION_ACHIEVEMENTS[i - 1]);
                }
            }

            // Runs for every finished run, whether won or not.
            CheckFullStory();
        }

        /// <summary>
        /// Counts the story groups whose memorabilia ids all appear in the save's found entries,
        /// then writes that count to TheFullStory. Groups are visited in FULL_STORY_GROUPS order,
        /// and counting stops at the first group with no found record, so groups after it are not
        /// counted in that case.
        /// </summary>
        private void CheckFullStory()
        {
            SaveSlot save = Profile.GetSaveSlot();
            LoadedMapData mapData = SingletonTemplate<GameData>.instance.mapData;
            var numSolved = 0;
            foreach (var id in FULL_STORY_GROUPS)
            {
                if (!save.memorabiliaFound.TryGetValue(id, out var solved))
                {
                    break;
                }

                MemorabiliaGroup group = mapData.content.GetMemorabilia(id);
                // The count check rejects groups with too few entries before the per-id lookups; a
                // high enough count alone does not prove completion, which is why the loop below
                // checks each id.
                if (solved.entries.Count >= group.memorabilia.Length)
                {
                    var isSolved = true;
                    foreach (Memorabilia.Memorabilia memo in group.memorabilia)
                    {
                        if (!solved.entries.ContainsKey(memo.id))
                        {
                            isSolved = false;
                            break;
                        }
                    }

                    if (isSolved)
                    {
                        numSolved++;
                    }
                }
            }

            achievementWrapper.Update(AchieveType.TheFullStory, numSolved);
        }

        private void OnEventDone(object sender, MapEventDone e)
        {
            FallbackSetup();

            GameSession gs = SessionRuntime.instance.SaveSlot.session;

            // Only the story lookup here is gated on MainAchievementsActive; the ending check has
            // its own gate inside EndingAchievements.
            if (gs.MainAchievementsActive() && EVENT_ACHIEVEMENTS.TryGetValue(e.rootEvent, out AchieveType achieve))
            {
                achievementWrapper.Complete(achieve);
            }

            if (e.rootEvent == ReferencedEventSteps.ENDING)
            {
                EndingAchievements();
            }

            // Checked after every finished map event, so UnityForPiece completes on the first
            // event end after the JoinedUFP flag becomes positive.
            if (gs.storyFlags.GetValueOrDefault("JoinedUFP") > 0)
            {
                achievementWrapper.Complete(AchieveType.UnityForPiece);
            }
        }

        private void OnEventStepDone(object sender, MapEventStepDone e)
        {
            FallbackSetup();

            // Step-level counterpart of OnEventDone, keyed by the step id instead of the root
            // event.
            if (SessionRuntime.instance.SaveSlot.session.MainAchievementsActive() &&
                EVENT_STEP_ACHIEVEMENTS.TryGetValue(e.id, out AchieveType achieve))
            {
                achievementWrapper.Complete(achieve);
            }
        }

        private void OnMemoribiliaChange(object sender, MemoribiliaChanged e)
        {
            FallbackSetup();
            // A memorabilia change can complete a group, so TheFullStory is recounted.
            CheckFullStory();
        }

        /// <summary>
        /// Adds amount to the per-combat tally for the achievement, starting from 0 when the key is
        /// absent, and returns the new total; for example, 2 stored plus 1 returns 3.
        /// </summary>
        private long IncreaseTempCounter(AchieveType achievement, long amount)
        {
            long val = state.tempCounters.GetValueOrDefault(achievement, 0) + amount;
            state.tempCounters[achievement] = val;
            return val;
        }

        private void OnUnitDamageDone(object o, UnitDamageDoneEvent ev)
        {
            FallbackSetup();

            CombatUnit user = ev?.call?.user;
            string targetId = ev?.unit?.config?.id;
            string userId = user?.config?.id;

            UiCombatRun runner = SceneSingleton<UiCombatRunner>.instance?.runner;

            // Each hit by the bat character on a unit of another side reports that hit's uncapped
            // amount, not a running total.
            if (userId == "cw.char_bat" && ev?.unit?.side != user?.side)
            {
                achievementWrapper.Update(AchieveType.DecisivePumeling, ev.uncappedAmount);
            }

            // Damage the shovel character takes while surviving the hit is summed for the combat
            // and the sum is reported; for example, hits of 30 and 45 report 30 and then 75,
            // against a max of 200.
            if (targetId == "cw.char_shovel" && ev.unit.Alive)
            {
                var val = IncreaseTempCounter(AchieveType.FeelingAlive, ev.amount);
                achievementWrapper.Update(AchieveType.FeelingAlive, val);
            }

            // A kill is a hit that leaves the unit dead with positive damage, so a 0-damage event
            // on a dead unit does not count.
            var kill = !ev.unit.Alive && ev.amount > 0;
            if (kill && ev.unit.side != user?.side)
            {
                if (userId == "cw.axe_person" && ev?.call?.ability?.tags.Contains("redirected_damage") == true)
                {
                    // Because the test is equality, the achievement fires exactly on the third
                    // qualifying kill in one combat; the fourth and later kills skip the call.
                    if (IncreaseTempCounter(AchieveType.HeRemainedUnbroken, 1) == 3)
                    {
                        achievementWrapper.Complete(AchieveType.HeRemainedUnbroken);
                    }
                }

                if (userId == "cw.katana" && ev?.call?.ability?.tags.Contains("decapitation") == true)
                {
                    // Same pattern as above, firing on the fourth decapitation kill in a combat.
                    if (IncreaseTempCounter(AchieveType.DontLoseYourHead, 1) == 4)
                    {
                        achievementWrapper.Complete(AchieveType.DontLoseYourHead);
                    }
                }

                // Needs the killed unit to be on side 1 and the attacker to have a positive
                // cw.surrender status amount.
                if (ev.unit.side == 1 && ev?.call?.user?.StatusAmount("cw.surrender") > 0)
                {
                    achievementWrapper.Complete(AchieveType.NeverGiveUp);
                }
            }

            // Enemy kills by any unit feed the LookUponMyArt tally, which the turn handlers reset
            // and check around the pistol character's turn.
            if (kill && ev.unit.side == runner.ENEMY_SIDE)
            {
                IncreaseTempCounter(AchieveType.LookUponMyArt, 1);
            }
        }

        private void OnCombatStart(object o, CombatStartEvent ev)
        {
            FallbackSetup();

            // Wipes every per-combat tally, so all counter-based goals restart at each combat.
            state.tempCounters.Clear();
        }

        private void OnUnitStatChanged(object o, UnitStatChangedEvent ev)
        {
            FallbackSetup();

            // Reports the rifle character's current power as the stat value, against a max of 14.
            if (ev.unit?.config?.id == "cw.char_rifle" && ev.statName == "power")
            {
                achievementWrapper.Update(AchieveType.GunFightsAndExplosions, ev.unit.stats.power);
            }

            // Any main stat of the fists character reaching 15 completes DeepRoar;
            // OnUnitStatChangedMap applies the same rule outside combat.
            if (ev.unit?.config?.id == "cw.char_status_effect_fists" &&
                ev.unit.stats.GetStatValue(ev.statName) >= DEEP_ROAR_REQUIREMENT &&
                BaseStats.MAIN_STATS.Contains(ev.statName))
            {
                achievementWrapper.Complete(AchieveType.DeepRoar);
            }

            // A side-0 unit reaching agility 10 triggers a check of every player-side unit.
            if (ev.unit?.side == 0 &&
                ev.statName == "agility" && ev.unit.stats.agility >= NYOOM_REQUIREMENT)
            {
                CheckNyoom(SceneSingleton<UiCombatRunner>.instance?.runner);
            }
        }

        private void OnUnitStatChangedMap(object sender, StatChangedMap ev)
        {
            FallbackSetup();

            // This is the map-side copy of the combat stat checks, keyed by combatID instead of
            // the config id.
            if (ev.pc.combatID == "cw.char_rifle" && ev.stat == "power")
            {
                achievementWrapper.Update(AchieveType.GunFightsAndExplosions, ev.pc.stats.power);
            }

            if (ev.pc.combatID == "cw.char_status_effect_fists" &&
                ev.pc.stats.GetStatValue(ev.stat) >= DEEP_ROAR_REQUIREMENT && BaseStats.MAIN_STATS.Contains(ev.stat))
            {
                achievementWrapper.Complete(AchieveType.DeepRoar);
            }

            // Completes Grindset when TRAINING reaches 3; this stat is checked only on the map.
            if (ev.stat == "TRAINING" && ev.pc.stats.GetStatValue("TRAINING") >= GRINDSET_REQUIREMENT)
            {
                achievementWrapper.Complete(AchieveType.Grindset);
            }
        }

        /// <summary>
        /// Completes Nyoom only when every unit on PLAYER_SIDE has at least 10 agility, and returns
        /// early at the first slower unit. For example, agilities 12, 10 and 9 fail, while 12 and
        /// 10 pass. The count check keeps an empty player side from passing.
        /// </summary>
        private void CheckNyoom(CombatRunner combat)
        {
            if (combat == null)
            {
                return;
            }

            var count = 0;
            foreach (CombatUnit unit in combat.units)
            {
                if (unit.side != combat.PLAYER_SIDE)
                {
                    continue;
                }

                if (unit.stats.agility < NYOOM_REQUIREMENT)
                {
                    return;
                }

                ++count;
            }

            if (count > 0)
            {
                achievementWrapper.Complete(AchieveType.Nyoom);
            }
        }

        private void OnAbilityUpgradeFinished(object sender, AbilityUpgradeFinished e)
        {
            // Completes FinalForm when the upgraded character has three or more removed skills.
            if (e.pc.removedSkills.Count >= 3)
            {
                achievementWrapper.Complete(AchieveType.FinalForm);
            }
        }

        private void CheckPutVejini()
        {
            GameSession gs = SessionRuntime.instance.SaveSlot.session;
            // Removes ids that are not starting characters before counting, so the reported value
            // cannot exceed the size of INITIAL_CHARS.
            state.survivorsEscaped.RemoveWhere(x => !INITIAL_CHARS.Contains(x));
            // Adding to a set means repeated endings do not double-count a character, and
            // characters saved in earlier calls stay in the set.
            foreach (string id in INITIAL_CHARS)
            {
                if (gs.storyFlags.ContainsKey("cw.survivor_saved." + id))
                {
                    state.survivorsEscaped.Add(id);
                }
            }

            achievementWrapper.Update(AchieveType.PutVejini, state.survivorsEscaped.Count);
        }

        private void OnStatusEffectChange(object sender, StatusEffectChangeEvent e)
        {
            FallbackSetup();

            var targetId = e.target?.config.id;
            var effectId = e.effect.config.id;
            // Only the first matching branch runs, so an event where the doctor removes bleed from
            // the chainsaw character never reaches the Heartbreak check.
            if (targetId == "cw.char_tire_iron" && effectId == "cw.focus_total")
            {
                // Reports the tire-iron character's current focus amount directly, against a max
                // of 50.
                achievementWrapper.Update(AchieveType.NoPlan, e.effect.Amount);
            } else if (effectId == "bleed" && e.change < 0 && e.call?.ability != null && e.call?.user?.config.id == "cw.doctor")
            {
                // change is negative when bleed is removed, so -change adds the amount removed;
                // for example, removing 4 bleed after 10 earlier in the combat reports 14.
                achievementWrapper.Update(AchieveType.LifeOfHelpingOthers,
                    IncreaseTempCounter(AchieveType.LifeOfHelpingOthers, -e.change));
            } else if (targetId == "cw.char_riot_shield" && effectId == "cw.parry_effect_total")
            {
                // Reports the riot-shield character's current parry amount, against a max of 200.
                achievementWrapper.Update(AchieveType.MothersSmile, e.effect.Amount);
            }
            else if (targetId == "cw.char_chainsaw" && effectId == "bleed" && e.effect.Amount >= HEARTBREAK_REQUIREMENT)
            {
                // Completes Heartbreak once the chainsaw character's bleed amount reaches 20.
                achievementWrapper.Complete(AchieveType.Heartbreak);
            }
        }

        private void OnAbilityUse(object sender, AbilityUseEvent ev)
        {
            FallbackSetup();

            CombatUnit user = ev.call?.user;
            if (user == null)
            {
                return;
            }

            string userId = user.config.id;
        }

        private void OnUnitDied(object sender, UnitDiedEvent ev)
        {
            FallbackSetup();

            // Reruns the Nyoom check after a side-0 unit dies.
            if (ev.unit.side == 0)
            {
                CheckNyoom(SceneSingleton<UiCombatRunner>.instance?.runner);
            }
        }

        private void OnTimelineShiftDone(object sender, TimeLineShiftDoneEvent e)
        {
            FallbackSetup();

            UiCombatRun runner = SceneSingleton<UiCombatRunner>.instance?.runner;
            // The shift must end more than 120 ticks past the current tick: an endTick 121 ahead
            // completes Eternity, but one 120 ahead does not.
            if (runner != null && e.endTick - runner.CurrentTick > ETERNITY_REQUIREMENT)
            {
                achievementWrapper.Complete(AchieveType.Eternity);
            }
        }

        private void OnAbilityUsed(object sender, AbilityUseEvent e)
        {
            // Counts uses of cw.plague.poison within the combat; the third use and every later one
            // call Complete.
            if (e.call?.ability?.ID == "cw.plague.poison" &&
                IncreaseTempCounter(AchieveType.TheNewLandUnderGod, 1) >= NEW_LAND_PLAGUE_REQUIREMENT)
            {
                achievementWrapper.Complete(AchieveType.TheNewLandUnderGod);
            }
        }

        private void OnTurnEnd(object sender, TurnEndEvent e)
        {
            FallbackSetup();

            if (e.unit.config?.id == "cw.char_pistol")
            {
                // Completes LookUponMyArt when three or more enemy kills have happened since the
                // pistol character's turn began.
                if (state.tempCounters.GetValueOrDefault(AchieveType.LookUponMyArt) >= 3)
                {
                    achievementWrapper.Complete(AchieveType.LookUponMyArt);
                }
            }
        }

        private void OnTurnStart(object sender, TurnStartEvent e)
        {
            FallbackSetup();

            if (e.unit.config?.id == "cw.char_pistol")
            {
                // Resets the tally when the pistol character's turn begins, so only kills made
                // before that turn ends are counted.
                state.tempCounters[AchieveType.LookUponMyArt] = 0;
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Pushes stats to the platform on every scene load.
            Profile.getInstance().platformInterface.SendStats();
        }
    }
}
