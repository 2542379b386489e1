/*
 * Drives the one-time tutorial popups. It listens to combat, team and map events and decides when
 * a help entry should appear. Unlocked entries are kept in a serializable State. Each trigger goes
 * through TryUnlockAndShow, which unlocks the entry in State before building a popup from
 * helpData, so an entry is shown at most once per state. Listeners are added in Start and removed
 * in OnDestroy. InitFromSave binds state to the save slot's tutorialState; before that, or after
 * ResetState, a fresh State not tied to any slot is used.
 */
using NorviVan.UI;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;


namespace NorviVan
{
    public class OnboardingSystem : PersistentSingleton<OnboardingSystem>
    {
        /// <summary>
        /// Window prefab instantiated for every help popup; the close event of its SimpleMenu
        /// component restores the combat runner.
        /// </summary>
        public OnboardingMessageWindow onboardingMessagePrefab;
        public HelpData helpData;

        /// <summary>
        /// InitFromSave assigns this by reference, so later unlocks write straight into the save
        /// slot's tutorialState object.
        /// </summary>
        State state = new State();

        /// <summary>
        /// Number of tutorials shown in the current combat. It is reset on combat start and read
        /// only by the damage estimate trigger, which holds back while this is above zero.
        /// </summary>
        private int singleCombatLimit;
        /// <summary>
        /// Set while the team roles entry is due but cannot be shown yet; cleared once
        /// OnMapEventDone shows it.
        /// </summary>
        private bool pendingTeamRoleMessage;

        #region Flags & Entries

        /// <summary>
        /// Persisted tutorial progress: integer counters in flags and a seen/unlocked pair for each
        /// help entry.
        /// </summary>
        public class State : IIxnenexSerializable
        {
            // Simple flags
            public const string FLAG_PLAYER_TURN = "player_turn_total";

            // Entries to be displayed
            public const string ENTRY_ABILITY_TUTORIAL1 = "entry/name/ability_tutorial1";
            public const string ENTRY_TIMELINE_TUTORIAL = "entry/name/timeline_tutorial";
            public const string ENTRY_FOCUS_TUTORIAL1 = "entry/name/focus_tutorial_1";
            public const string ENTRY_ROLES_TUTORIAL = "entry/name/role_tutorial_1";
            public const string ENTRY_DAMAGE_ESTIMATES = "entry/damage_estimate/name";

            public class EntryState : IIxnenexSerializable
            {
                public bool seen, unlocked;

                /// <summary>
                /// A member-wise clone is a full copy here because both fields are bools.
                /// </summary>
                public EntryState Copy()
                {
                    return (EntryState)MemberwiseClone();
                }

                public void Read(BinaryReader reader, int saveVer)
                {
                    seen = reader.ReadBoolean();
                    unlocked = reader.ReadBoolean();
                }

                public void Write(BinaryWriter writer)
                {
                    writer.Write(seen);
                    writer.Write(unlocked);
                }
            }

            /// <summary>
            /// Integer counters keyed by name, read and written directly by OnboardingSystem and by
            /// the save upgrade code.
            /// </summary>
            internal Dictionary<string, int> flags = new Dictionary<string, int>();
            private Dictionary<string, EntryState> helpEntries = new Dictionary<string, EntryState>();

            /// <summary>
            /// Returns true only on the call that turns the entry from locked to unlocked. Every
            /// later call returns false, which is what makes each popup one-shot.
            /// </summary>
            public bool TryUnlock(string flag)
            {
                EntryState entry = GetHelpEntry(flag);
                if(entry.unlocked)
                {
                    return false;
                }
                entry.unlocked = true;
                return true;
            }
            public bool IsLocked(string flag)
            {
                EntryState entry = GetHelpEntry(flag);
                return !entry.unlocked;
            }

            /// <summary>
            /// For an unknown id this creates and stores a locked, unseen entry. Even an IsLocked
            /// check on a new id therefore adds a record that gets written on save.
            /// </summary>
            public EntryState GetHelpEntry(string id)
            {
                EntryState state;
                if(!helpEntries.TryGetValue(id, out state)) 
                {
                    state = new EntryState();
                    helpEntries.Add(id, state);
                }

                return state;
            }

            #region Save System

            public void Write(BinaryWriter writer)
            {
                writer.WriteDict(flags);
                writer.WriteDict(helpEntries);
            }

            /// <summary>
            /// Older saves lack these sections. Below version 3 neither dictionary is read, and
            /// below 29 only flags is read; anything not read keeps its current contents. The read
            /// order must match Write.
            /// </summary>
            public void Read(BinaryReader reader, int saveVer)
            {
                if (saveVer >= 3)
                {
                    flags = reader.ReadDict<string, int>();
                }
                if (saveVer >= 29)
                {
                    helpEntries = reader.ReadSerializableDict<string, EntryState>(saveVer);
                }
            }

            /// <summary>
            /// Flags hold ints, so a new dictionary gives an independent copy. Each EntryState is
            /// cloned, so unlocking an entry in the copy leaves the original untouched.
            /// </summary>
            public State Copy()
            {
                State copy = new State();
                // simple copies for simple types
                copy.flags = new Dictionary<string, int>(this.flags);

                foreach(var e in this.helpEntries) 
                {
                    copy.helpEntries.Add(e.Key, e.Value.Copy());
                }

                return copy;
            }

            #endregion
        }

        #endregion

        #region IIxnenexSystem

        public void Start()
        {
            RegisterListeners();
        }

        protected override void OnDestroy()
        {
            UnRegisterListeners();
            base.OnDestroy();
        }

        void RegisterListeners()
        {
            ObserverEngineG.Events.AddListener<TurnStartEvent>(OnCombatTurnStart);
            ObserverEngineG.Events.AddListener<TeamMemberAddedEvent>(OnTeamMeberAdded);
            ObserverEngineG.Events.AddListener<AbilityUseEvent>(OnAbilityUsed);
            ObserverEngineG.Events.AddListener<CombatStartEvent>(OnCombatStarted);

            ObserverEngineG.Events.AddListener<MapEventDone>(OnMapEventDone, 130);
        }

        void UnRegisterListeners()
        {
            // The null-conditional calls let teardown go ahead if the event hub is already gone.
            ObserverEngineG.Events?.RemoveListener<TurnStartEvent>(OnCombatTurnStart);
            ObserverEngineG.Events?.RemoveListener<TeamMemberAddedEvent>(OnTeamMeberAdded);
            ObserverEngineG.Events?.RemoveListener<AbilityUseEvent>(OnAbilityUsed);
            ObserverEngineG.Events?.RemoveListener<CombatStartEvent>(OnCombatStarted);

            ObserverEngineG.Events?.RemoveListener<MapEventDone>(OnMapEventDone);
        }

        /// <summary>
        /// While the component is disabled, every handler that checks this shows nothing.
        /// </summary>
        bool Active => enabled;

        #endregion

        #region UI

        /// <summary>
        /// Pauses the combat runner while the menu is open. On close it restores the previous run
        /// value rather than setting true.
        /// </summary>
        void ShowCombatPopup(SimpleMenu prefab)
        {
            var combatUI = CombatUIInteractions.instance;

            var menu = Instantiate(prefab, combatUI.popupContainer);
            var old = combatUI.runner.run;
            combatUI.runner.run = false;

            menu.destroyOnClose = true;
            menu.OnClose.AddListener(() => combatUI.runner.run = old);

            menu.Open();
        }

        public void ShowHelpDataPopup(string id)
        {
            var entry = helpData.GetEntry(id);
            if(entry == null)
            {
                return;
            }
            // An entry with neither a content prefab nor a non-empty short message is skipped,
            // even though TryUnlockAndShow has already marked it unlocked.
            if(entry.prefab == null && (entry.shortMessage == null || entry.shortMessage.IsEmpty))
            {
                return;
            }

            // The combat UI takes precedence over the map UI when both exist; if neither exists,
            // uiLayer stays null.
            RectTransform uiLayer = null;
            if (CombatUIInteractions.instance)
            {
                uiLayer = CombatUIInteractions.instance.popupContainer;
            }
            else if (MapUI.instance)
            {
                uiLayer = MapUI.instance.popupArea;
            }

            // sometimes they need to be able to pause without opening a proper menu
            var combatUI = CombatUIInteractions.instance;

            var container = Instantiate(onboardingMessagePrefab, uiLayer);
            // oldRun matters only when combat UI exists, and the close callback checks combatUI
            // again before restoring it.
            bool oldRun = false;
            if (combatUI)
            {
                oldRun = combatUI.runner.run;
                combatUI.runner.run = false;
            }
            container.GetComponent<SimpleMenu>().OnClose.AddListener(() =>
            {
                if (combatUI)
                {
                    combatUI.runner.run = oldRun;
                }
            });

            container.ShowWithContentPrefab(entry);
        }

        /// <summary>
        /// The unlock happens before the popup is attempted, so an id with no usable helpData entry
        /// still uses up its one-time unlock.
        /// </summary>
        bool TryUnlockAndShow(string id)
        {
            if (state.TryUnlock(id))
            {
                ShowHelpDataPopup(id);
                return true;
            }
            return false;
        }

        #endregion

        #region Event Listeners

        void OnCombatStarted(object sender, CombatStartEvent e)
        {
            // The reset runs before the Active check, so the per-combat count starts at zero even
            // while onboarding is disabled.
            singleCombatLimit = 0;
            if (!Active) return;

            // hide estimates from the beginning of combat we want it to show up later randomly
            // bit complex procedure because we want it to trigger only after we know how to change abilities
            if(state.IsLocked(State.ENTRY_DAMAGE_ESTIMATES))
            {
                var ui = CombatUIInteractions.instance;
                if (ui != null)
                {
                    // Stays hidden until OnAbilityUsed shows the damage estimate entry and sets
                    // this back to false.
                    ui.hideDamageEstimates = true;
                }
            }
        }

        void OnCombatTurnStart(object o, TurnStartEvent ev)
        {
            var combatUI = CombatUIInteractions.instance;
            if (!combatUI || !Active) return;

            // count # of player turns taken so far in combat
            var playerTurnTotal = 0;
            // The counter lives in state.flags, so it accumulates across combats and saves instead
            // of restarting each combat. For example, the first player turn ever stores 1 and the
            // next stores 2.
            if(ev.unit.side != combatUI.runner.ENEMY_SIDE)
            {
                playerTurnTotal = state.flags.GetValueOrDefault(State.FLAG_PLAYER_TURN);
                playerTurnTotal++;
                state.flags[State.FLAG_PLAYER_TURN] = playerTurnTotal;
            }

            // Only at most 1 per turn
            if(ev.unit.side != combatUI.runner.ENEMY_SIDE && TryUnlockAndShow(State.ENTRY_ABILITY_TUTORIAL1)) 
            {
                singleCombatLimit++;
                return;
            }
            // Checks run in priority order and each success returns, so a turn shows at most one
            // entry. On a total of 1 the ability entry unlocks; the timeline entry can appear only
            // when the total is exactly 2.
            if(ev.unit.side != combatUI.runner.ENEMY_SIDE && playerTurnTotal == 2 && TryUnlockAndShow(State.ENTRY_TIMELINE_TUTORIAL))
            {
                singleCombatLimit++;
                return;
            }
            // The focus entry appears on a player turn when the unit's "cw.focus_total" status
            // amount is exactly 3 and neither earlier entry was shown on that turn.
            if(ev.unit.side != combatUI.runner.ENEMY_SIDE && ev.unit.StatusAmount("cw.focus_total") == 3
                && TryUnlockAndShow(State.ENTRY_FOCUS_TUTORIAL1))
            {
                singleCombatLimit++;
                return;
            }
        }

        void OnAbilityUsed(object sender, AbilityUseEvent e)
        {
            var ui = CombatUIInteractions.instance;
            if (!ui || !Active) return;

            var slot = Profile.GetSaveSlot();
            // Every condition must hold: no tutorial shown yet this combat, at least 3 last-combat
            // stats, and an enemy using an Attack ability without the "Helper" tag. For example,
            // if the ability tutorial appeared earlier in this combat, singleCombatLimit is 1 and
            // the estimates stay hidden.
            if (singleCombatLimit <= 0 && slot.lastCombatStats.Count >= 3 
                && e.call.user.side == ui.runner.ENEMY_SIDE
                && e.call.ability.type == CombatAbility.Type.Attack
                && ! e.call.ability.tags.Contains("Helper")
                && TryUnlockAndShow(State.ENTRY_DAMAGE_ESTIMATES))
            {
                singleCombatLimit++;
                ui.hideDamageEstimates = false;
                return;
            }
        }

        void OnTeamMeberAdded(object sender, TeamMemberAddedEvent e)
        {
            if (!Active) return;
            var gameSession = SessionRuntime.instance.Session;

            // Triggers at five or more members. Further additions just set the flag again while
            // the entry remains locked.
            if (gameSession.teamMembers.Count >= 5 && state.IsLocked(State.ENTRY_ROLES_TUTORIAL))
            {
                // We cant show cutscenes in the middle of an event, so just mark as pending
                pendingTeamRoleMessage = true;
            }
        }

        void OnMapEventDone(object sender, MapEventDone e)
        {
            // If the entry is already unlocked, TryUnlockAndShow returns false and the pending
            // flag stays set.
            if(pendingTeamRoleMessage && TryUnlockAndShow(State.ENTRY_ROLES_TUTORIAL))
            {
                pendingTeamRoleMessage = false;
            }
        }
        #endregion

        #region Save System

        public void InitFromSave(SaveSlot session)
        {
            state = session.tutorialState;
        }

        public void ResetState()
        {
            state = new State();
        }

        #endregion
    }
}
