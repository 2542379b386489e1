/*
 * Keeps the live state of one game run in a single persistent scene object, created lazily by the
 * static instance getter and seeded from the current GameSession. Artifacts that apply globally
 * live here as registered StatusEffect objects; SyncFromSession rebuilds them from the saved
 * counters, and SyncToSession writes their current amounts back into session.artifacts whenever a
 * save sync request arrives. The same object adds team members and artifacts, starts a run from
 * CampaignRules, and handles map-node, combat, training and death bookkeeping. It also records
 * codex entries and persistent unlocks in the SaveSlot. Listeners are attached in Start, so events
 * raised before the first frame of the object are not handled here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Localization.Settings;
using NorviVan.Memorabilia;
using NorviVan.UI;
using UnityEngine.Localization.Tables;
using UnityEngine.Pool;
using static NorviVan.CombatData;
using TMPro;
using DG.Tweening;

namespace NorviVan
{
    /// <summary>
    /// Meant to exist once; currentInstance holds the live copy and is cleared again in OnDestroy
    /// or Clear.
    /// </summary>
    public class SessionRuntime : MonoBehaviour
    {
        static SessionRuntime currentInstance;
        
        public ObserverEngine events = new(-1);

        public GameSession Session => Profile.GetSession();
        public SaveSlot SaveSlot => Profile.GetSaveSlot();
        public CombatData combatData => SingletonTemplate<GameData>.instance.combatData;
        /// <summary>
        /// Holds every live global artifact effect as (config id, effect) pairs; it is created in
        /// InitializeFromSession, so the artifact methods below must not run before that call.
        /// </summary>
        RegisteredCallbacks globalEffects;

        bool initialized = false;

        private void Start()
        {
            // Sync requests come through the global engine rather than this object's own events,
            // which is why OnDestroy removes that one listener explicitly.
            events.AddForwardTarget(ObserverEngineG.Events); // forward to stats
            ObserverEngineG.Events.AddListener<SaveProcessor.SyncSaveRequest>(SyncToSessionHandler);
            events.AddListener<MapRenderer.VisitMapNodeEvent>(OnVisitMapNode);
            events.AddListener<MapEventDone>(OnMapEventDone);
            events.AddListener<MapCombatFinished>(OnCombatFinished);
            events.AddListener<StatusEffectStartEvent>(OnStatusEffectStart);
            events.AddListener<CombatUnitSpawnEvent>(OnUnitSpawn);
        }

        private void OnMapEventDone(object sender, MapEventDone e)
        {
            // Each finished map event counts as one node of time for rest and training progress.
            UpdateTraining();
        }


        void SyncToSessionHandler(object o, SaveProcessor.SyncSaveRequest ev)
        {
            SyncToSession();   
        }

        protected virtual void OnDestroy()
        {
            // A second, replaced copy being destroyed must not clear the reference to the copy
            // that is still live.
            if (this == currentInstance)
                currentInstance = null;
            ObserverEngineG.EventsDontCreate?.RemoveListener<SaveProcessor.SyncSaveRequest>(SyncToSessionHandler);
        }
        
        public void InitializeFromSession(GameSession session)
        {
            // Runs once per object; later calls do nothing, even if they pass a different session.
            if (initialized)
                return;
            
            // Must exist before SyncFromSession, because SetGlobalAmount reads and fills it.
            globalEffects = new RegisteredCallbacks(this);
            initialized = true;
            
            SyncFromSession();

            // Team members added later through AddTeamMember register their own handler, so each
            // member gets a stat forwarder exactly once.
            foreach (PlayerCharacter pc in session.teamMembers)
            {
                RegisterStatHandler(pc);
            }
        }

        void RegisterStatHandler(PlayerCharacter pc)
        {
            // Each call subscribes another handler, so calling this twice for one character would
            // send every StatChangedMap event twice.
            pc.stats.StatChanged += (stats, stat, change) =>
            {
                ObserverEngineScene.SendEvent<StatChangedMap>(pc, new StatChangedMap(){pc = pc, stat = stat});
            };
        }

        public bool disableCombats = false;
        
        /// <summary>
        /// Synchronize current values from session that require periodic sync. E.g. trinket counters
        /// </summary>
        public void SyncToSession()
        {
            var sessionData = this.Session;
            var combatData = this.combatData;
            // Copies the live amount of every global effect into its saved ArtifactState, creating
            // the state when the session has none for that id.
            foreach (var data in globalEffects.items)
            {
                var state = sessionData.artifacts.FindLast(state => state.id == data.Item1);
                if (state == null)
                {
                    state = new GameSession.ArtifactState(data.Item1);
                    state.counter = data.Item2.Amount;
                    sessionData.artifacts.Add(state);
                }
                
                state.counter = data.Item2.Amount;
            }

            // Clean up
            sessionData.artifacts.RemoveAll(artifactState =>
            {
                var data = combatData.artifacts.ItemById(artifactState.id);
                var effect = combatData.StatusEffectById.GetValueOrDefault(artifactState.id);
                if (data == null || effect== null)
                    return false; // Should not remove it in this case
                
                if (data.persistent && data.applyTo == CombatSystem.ApplyTo.Global)
                {
                    var count = globalEffects.GetStatusEffect(data.id);
                    if (count == null)
                    {
                        // Deleted
                        return true;
                    }
                }
                return false;
            });
            
            
        }

        public void SyncFromSession()
        {
            var session = this.Session;
            var combatData = this.combatData;
            // Only artifacts whose applyTo is Global are turned into live effects; the rest stay
            // as saved counters. No events are sent, since these effects are being restored rather
            // than collected.
            foreach (var artifactState in session.artifacts)
            {
                var data = combatData.artifacts.ItemById(artifactState.id);
                if (data == null || data.applyTo != CombatSystem.ApplyTo.Global)
                    continue;
                
                var effect = combatData.StatusEffectById.GetValueOrDefault(data.id);
                SetGlobalAmount(globalEffects, effect, artifactState.counter, false);
            }
            
            // Also marks every current team member's skills as encountered in the ability codex.
            RefreshAbilityCodex();
        }

        public void SetGlobalArtifactAmount(StatusEffectConfig config, long amount, bool emitEvents = true)
        { 
            var result = SetGlobalAmount(globalEffects, config, amount, emitEvents);
            // cleanup
            if (result == null && config.removeOn0)
            {
                Session.artifacts.RemoveAll(item => item.id == config.id);
            }
        }

        /// <summary>
        /// Sets the amount of a global effect and returns the resulting live effect, or null when a
        /// removeOn0 effect ended at zero or below. With additive set or no existing effect,
        /// config.Add creates or combines the effect; otherwise the existing effect's Amount is
        /// overwritten. A reused effect sends ArtifactChangeEvent only when its amount actually
        /// changed; a newly created one is stored, registered and announced with both
        /// ArtifactAddEvent and ArtifactChangeEvent.
        /// </summary>
        StatusEffect SetGlobalAmount(RegisteredCallbacks target, StatusEffectConfig config, long amount, bool emitEvents, bool additive = false)
        {
            var effect = globalEffects.GetStatusEffect(config.id);
            // Stays 0 unless the effect object is reused, so a newly created effect reports an old
            // amount of 0.
            long oldAmount = 0;
            var prevAmount = effect?.Amount ?? 0;
            StatusEffect resultEffect = null;
            
            if (additive || effect==null)
            {
                resultEffect = config.Add(target, 0, amount, effect);
            }
            else
            {
                resultEffect = effect;
                resultEffect.Amount = amount;
            }            
            
            // Reference comparison: equal means the existing effect was updated in place rather
            // than replaced.
            if (resultEffect == effect)
            {
                oldAmount = prevAmount;
                // no change
                if (resultEffect != null && resultEffect.Amount != prevAmount && emitEvents)
                {
                    ObserverEngineScene.SendEvent<ArtifactChangeEvent>(this, new ArtifactChangeEvent()
                    {
                        effect = resultEffect,
                        oldAmount = prevAmount,
                    }); // not much listeners, use only Scene
                }
                
            }

            if (resultEffect != null)
            {
                // Example: a removeOn0 effect set from 3 to 0 is unregistered, and the caller
                // receives null instead of the effect.
                if (config.removeOn0 && resultEffect.Amount <= 0)
                {
                    RemoveEffect(target, resultEffect, emitEvents);
                    return null;
                }

                // Only a new effect object is added to items and registered, so an effect updated
                // in place is never registered twice.
                if (resultEffect != effect)
                {
                    // It's new
                    target.items.Add((config.id, resultEffect));
                    resultEffect.Register(target, this);

                    if (emitEvents)
                    {
                        // Trinket collected                        
                        events.SendEvent<ArtifactAddEvent>(this, new ArtifactAddEvent(){effect = resultEffect});
                        ObserverEngineScene.SendEvent<ArtifactChangeEvent>(this, new ArtifactChangeEvent()
                        {
                            effect = resultEffect,
                            oldAmount = (long)oldAmount,
                        }); // not much listeners, use only Scene
                    }
                }
            }

            return resultEffect;
        }

        /// <summary>
        /// Looks up the item by reference, and only removes it while the effect is removeOn0 with
        /// an amount of 0 or less; otherwise the search stops and the effect stays registered.
        /// </summary>
        void RemoveEffect(RegisteredCallbacks target, StatusEffect effect, bool emitEvents = true)
        {
            for (int i = 0; i < target.items.Count; i++)
            {
                var item = target.items[i];
                if (item.Item2 == effect)
                {
                    var removedItem = item.Item2;
                    if (!(removedItem.config.removeOn0 && removedItem.Amount <= 0))
                        break;
                    target.items.RemoveAt(i);
                    // The remove event is sent before Unregister, so listeners still see the
                    // effect while it is registered.
                    if (emitEvents)
                    {
                        var ev = new ArtifactRemoveEvent() {effect = removedItem};
                        ObserverEngineScene.SendEvent<ArtifactRemoveEvent>(this, ev);
                    }

                    effect.Unregister(target, this);

                    return;
                }
            }
        }

        public StatusEffect GetGlobalEffect(string id)
        {
            return globalEffects.GetStatusEffect(id);
        }

        /// <summary>
        /// Lazily creates a GameObject that survives scene loads and initializes it from the
        /// profile's current session; use instanceDontCreate to check for a live copy without
        /// creating one.
        /// </summary>
        public static SessionRuntime instance
        {
            get
            {
                if (currentInstance == null)
                {
                    Debug.Log($"Creating session runtime");
                    currentInstance = new GameObject(nameof(SessionRuntime)).AddComponent<SessionRuntime>();
                    DontDestroyOnLoad(currentInstance.gameObject);
                    currentInstance.InitializeFromSession(Profile.GetSession());
                }

                return currentInstance;
            }
        }

        public static SessionRuntime instanceDontCreate => currentInstance;

        public static void Clear()
        {
            var instance = instanceDontCreate;
            // Uses Unity's object truth test, so an already destroyed component counts as missing.
            if (instance)
            {
                Destroy(instance.gameObject);
                SessionRuntime.currentInstance = null;
            }
        }
        
        /// <summary>
        /// Returns false and changes nothing for an unknown artifact id, an id with no status
        /// effect config, or an artifact the session already owns, so duplicates are rejected. On
        /// success it stores a new saved state, creates a live effect for Global artifacts, marks
        /// the trinket codex entry and plays the collection sound.
        /// </summary>
        public bool AddArtifact(string id, bool applyPoints = true, int? amountOverride = null)
        {
            var session = Session;
            var combatData = this.combatData;
            var artifact = combatData.artifacts.ItemById(id);
            if (artifact == null)
                return false;

            var effectConfig = combatData.StatusEffectById.GetValueOrDefault(id);
            if (effectConfig == null)
                return false;

            var artifactToReplace= session.artifacts.Exists(x => x.id==id);
            if (artifactToReplace)
                return false;


            // Collecting a trinket costs trinket points according to its rarity; a rarity outside
            // the score table costs nothing.
            if (applyPoints)
            {
                // New trinket collected
                // Update trinket scores
                if(artifact.rarity>=0 &&
                   artifact.rarity< CampaignRules.TRINKET_SCORES.Length)
                   session.trinketPoints -= CampaignRules.TRINKET_SCORES[artifact.rarity];
            }

            var state = new GameSession.ArtifactState(id);
            // Example: an artifact with initialValue 1 and amountOverride 5 starts with a counter
            // of 5; with no override it starts at 1.
            long amount = artifact.initialValue;
            if (amountOverride != null)
                amount = amountOverride.Value;

            state.counter = amount;

            session.artifacts.Add(state);

            if (artifact.applyTo == CombatSystem.ApplyTo.Global)
            {
                SetGlobalAmount(globalEffects, effectConfig, state.counter, true);
            }

            ObserverEngineScene.SendEvent<ArtifactsChange>(null);

            SaveSlot.trinketCodex.GetState(id).encountered = true;
            
            MusicHandler.currentHandler?.PlayUISound(MusicHolder.instance?.trinketCollected);

            return true;
        }

        public class ArtifactsChange
        {
            
        }

        /// <summary>
        /// Builds a new PlayerCharacter from the unit config, adds it to the session team and
        /// returns it; an unknown id logs a warning and returns null. The unit's persistent unlock
        /// level is read from the save slot's meta progress, and it stays 0 when the unit has no
        /// progress entry.
        /// </summary>
        public PlayerCharacter AddTeamMember(string id, bool plain = false)
        {
            var gameData = SingletonTemplate<GameData>.instance;
            var session = Session;
            var character = new PlayerCharacter();
            character.combatID = id;
            var unit = combatData.units.ItemById(id);
            if (unit == null)
            {
                Debug.LogWarning($"Trying to add unknown team member '{id}'");
                return null;
            }

            character.stats = unit.stats.Copy();
            character.health = character.maxHealth = unit.getDefaultMaxHealth();

            if (unit.baseSkills != null)
                character.skills.AddRange(unit.baseSkills);

            int currentLevel = 0;

            var saveSlot = Profile.GetSaveSlot();
            var memorabiliaProgress = saveSlot.characterMetaProgress;
            if (memorabiliaProgress.ContainsKey(unit.id))
            {
                if (unit.lore.persistentUnlocks != null)
                {
                    currentLevel = unit.lore.persistentUnlocks.GetCurrentLevel(memorabiliaProgress[unit.id]);
                }
            }
            
            int unlockedAbilities = Math.Min(unit.lore.persistentUnlocks?.progressLevels.Length ?? 0, currentLevel);

            var mainCampaignBoss = saveSlot.mainCampaignBoss;
            // Ability order matter here. Skill at index i provides unlock number i
            for (int i = Math.Max(0, character.skills.Count - (unit.baseSkills?.Length ?? 0)); i < (unit.unlockableBaseSkills?.Length ?? 0); i++)
            {
                if (i >= mainCampaignBoss)
                    break; // character ignores higher unlocks
                
                character.skills.Add(unit.unlockableBaseSkills[i]);
                character.totalAbilityUpgrades++;
                character.abilityUpgradeOrder = session.abilityUpgradePriorityCounter++;
            }

            // Runs after the loop, so each new member's order is later than the orders handed out
            // to all earlier members.
            character.abilityUpgradeOrder = session.abilityUpgradePriorityCounter++;

            if (unit.lore != null)
            {
                character.characterTraitIDs = new List<string>(unit.lore.characterTraits);
            }

            // Plain members come from the initial setup; members gained later start with FREE_INSP
            // equal to the lowest TOTAL_INSP in the current team, for example 3 when members hold
            // 3 and 5, or 0 when the team is empty.
            if (!plain)
            {
                // New team member joined from reward (not from initial setup)
                // Give inspiration
                // token: @inspiration_management
                var weakest = 0;
                if (session.teamMembers.Count > 0)
                {
                    weakest = session.teamMembers.Min(pc => pc.stats.GetStatValue("TOTAL_INSP"));
                }

                character.stats.SetStatValue("FREE_INSP", weakest);
            }

            session.teamMembers.Add(character);

            // When fewer than four members are active in the party, the new member takes the
            // lowest free slot from 0 to 3; with slots 0 and 2 taken it gets slot 1. Otherwise its
            // role and position are left as they are.
            if (session.ActivePartyMemberCount() < 4)
            {
                bool[] occupied = new bool[4];
                foreach (var pc in session.teamMembers)
                {
                    if(pc.teamRole != PlayerCharacter.TeamRole.Party)
                        continue;
                    
                    if (pc.rolePosition >= 0 && pc.rolePosition < 4)
                    {
                        occupied[pc.rolePosition] = true;
                    }
                }

                for (int i = 0; i < 4; i++)
                {
                    if (!occupied[i])
                    {
                        character.teamRole = PlayerCharacter.TeamRole.Party;
                        character.rolePosition = i;
                        break;
                    }
                }
            }
            
            SaveSlot.survivorCodex.GetState(id).encountered = true;
            RegisterStatHandler(character);

            // Marks only this character's skills as encountered; the event below is sent after the
            // character is already in the team list.
            RefreshAbilityCodex(character);
            
            ObserverEngineScene.SendEvent<TeamMemberAddedEvent>(this, new TeamMemberAddedEvent()
            {
                target = character
            });
            
            return character;
        }

        public void InitFromRules(CampaignRules rules, CampaignRules modifications = null)
        {
            var session = Session;
            // Without explicit modifications, rules that have no id serve as their own
            // modifications, while rules with an id get an empty CampaignRules.
            if (modifications == null)
            {
                if (string.IsNullOrEmpty(rules.id))
                {
                    modifications = rules;
                }
                else
                {
                    modifications = new CampaignRules();
                }

            }
            session.campaignId = rules.id;
            session.RuleModifications = modifications;
            session.ResolvedRules = rules;
            session.resources.ChangeResoruceBy("food", rules.initialFood ?? 0);
            session.resources.ChangeResoruceBy("fuel", rules.initialFuel ?? 0);
            
            // Falls back to the first level node when no first map node is set; with neither,
            // campaignNode stays empty.
            var firstLevel = rules.firstMapNode;
            if (string.IsNullOrEmpty(firstLevel))
            {
                if (rules.levelNodes?.Count > 0)
                {
                    firstLevel = rules.levelNodes[0].id;
                }
            }

            session.campaignNode = firstLevel;

            foreach (var setup in rules.initialCharacters)
            {
                JournalEventHandler.HandleSpecialJournalEvent(session.storyJournal, JournalEventHandler.EventType.StoryStart, setup.id);
                // Initial members are added as plain, so their inspiration comes only from the
                // setup value added next rather than from the weakest member.
                var member = AddTeamMember(setup.id, true);
                member.stats.GetStat("FREE_INSP").AddChange(setup.inspiration);
            }

            if (rules.initialArtifacts != null)
            {
                foreach (var setup in rules.initialArtifacts)
                {
                    // Starting artifacts cost no trinket points and use the setup amount where one
                    // is given.
                    AddArtifact(setup.id, false, setup.amount);
                }
            }

            // Every tracked character's progress track starts a new run before unlocks are
            // collected, so RefreshUnlocks reads the state after that reset.
            foreach (var (_, state) in Profile.GetSaveSlot().characterMetaProgress)
            {
                state.StarNewRun();
            }

            RefreshUnlocks();
        }

        /// <summary>
        /// Adds the unlock key of every reached level of type "trinket" to the save slot's trinket
        /// unlocks, for each tracked character whose unit and unlock collection exist.
        /// </summary>
        void RefreshUnlocks()
        {
            var saveSlot = Profile.GetSaveSlot();
            var combatData = this.combatData;
            foreach (var (key, track) in saveSlot.characterMetaProgress)
            {
                if (!combatData.units.Mapping.TryGetValue(key, out var unit))
                    continue;
                
                var collection = unit.lore.persistentUnlocks;
                if (collection == null)
                    continue;
                
                int currentLevel = collection.GetCurrentLevel(track);
                for (int i = 0; i < currentLevel; i++)
                {
                    var lvl = collection.progressLevels[i];
                    if (lvl.unlockType == "trinket")
                    {
                        saveSlot.trinketUnlocks.Add(lvl.unlockKey);
                    }
                }
            }
        }

        /// <summary>
        /// Unlocks the memorabilia granted by every reached persistent level of type "memorabilia",
        /// capped at the number of defined levels. Keys have the form group/index, for example
        /// "letters/3" unlocks entry 3 of group "letters"; a key without a slash or with a
        /// non-numeric index is logged and skipped.
        /// </summary>
        public void SyncUnlockedCharacterMemoribilia(CombatData combatData, MapContent mapContent)
        {
            var saveSlot = Profile.GetSaveSlot();
            foreach (var (key, track) in saveSlot.characterMetaProgress)
            {
                var unit = combatData.units.ItemById(key);
                if (unit == null)
                    continue;
                
                var collection = unit.lore.persistentUnlocks;
                if (collection == null)
                    continue;

                var progress = collection.GetProgress(track);
                for (int i = 0; i < Math.Min(collection.progressLevels.Length, progress.currentLevel); i++)
                {
                    var lvl = collection.progressLevels[i];
                    if (lvl.unlockType == "memorabilia")
                    {
                        var parts = lvl.unlockKey.Split("/", 2);
                        if (parts.Length != 2 || !int.TryParse(parts[1], out int ind))
                        {
                            Debug.LogWarning($"Bad persistent unlock key '{lvl.unlockKey}'");
                            continue;
                        }
                        
                        UnlockMemoribilia(saveSlot, parts[0], ind);
                    }
                }
            }
        }

        private Expression.EvalContext contextBase;

        /// <summary>
        /// Built once and then reused, with this runtime available to expressions under the name
        /// "runtime".
        /// </summary>
        public Expression.EvalContext ExpressionContext
        {
            get
            {
                if (contextBase == null)
                {
                    contextBase = new Expression.EvalContext(ExpressionRootVars.MAP_BUILTINS);
                    contextBase.Add("runtime", this);
                }

                return contextBase;
            }
        }

        public void IncreaseCharacterMetaProgress(string charId, int expAmount)
        {
            var session = Session;
            // Does nothing while unlocks are inactive for the session, and ignores ids not found
            // in the unit data; a character's tracker is created on its first gain.
            if (!session.UnlocksActive())
                return;
            
            var data = combatData.units.ItemById(charId);
            var meta = Profile.GetSaveSlot().characterMetaProgress;
            if (data != null)
            {
                if (!meta.ContainsKey(data.id))
                {
                    meta.Add(data.id, new PersistentProgressTracker());
                }
                
                meta[data.id].Add(expAmount, Int32.MaxValue);
            }
                
            
            
            
        }

        /// <summary>
        /// Move dead team members to <see cref="GameSession.inactiveTeamMembers"/> 
        /// </summary>
        /// <param name="session"></param>
        public void RemoveDead(GameSession session)
        {
            int teamIndex = 0;
            using var _ = CollectionPool<List<PlayerCharacter>, PlayerCharacter>.Get(out var deadTemp);
            for (int i = 0; i < session.teamMembers.Count; i++)
            {
                var pc = session.teamMembers[i];
                if (pc.health > 0)
                {
                    session.teamMembers[teamIndex] = pc;
                    teamIndex++;
                }
                else
                {
                    // Dead
                    session.inactiveTeamMembers.Add(pc);
                    Debug.Log($"{pc.combatID} died.");
                    // With no localized entry, a plain English line is written to the journal
                    // instead.
                    var deathStringKey = LocalizedMessage.GetEntry("journal/team_member_died");
                    if (deathStringKey != null)
                    {
                        var character = combatData.units.ItemById(pc.combatID);
                        session.storyJournal.AddLogRecord(new StoryJournal.JournalLogRecord(deathStringKey.GetLocalizedString(
                            character?.NameWithFallback ?? pc.combatID), StoryJournal.JournalEntryType.Log, StoryJournal.JournalEventTag.None));
                    }
                    else
                    {
                        session.storyJournal.AppendPlainTextRecord(pc.combatID + " has died.");
                    }

                    deadTemp.Add(pc);
                }
            }

            session.teamMembers.RemoveRange(teamIndex, session.teamMembers.Count - teamIndex);

            foreach (var dead in deadTemp)
            {
                TeamMemberRemovedEvent ev = new TeamMemberRemovedEvent();
                ev.target = dead;
                ev.killed = true;
                // Sent through the static instance's events, which forward them to the global
                // engine as set up in Start.
                instance.events.SendEvent<TeamMemberRemovedEvent>(null, ev);
            }
        }

        /// <summary>
        /// Returns true and starts the game-over sequence only when no team member survives the
        /// removal of the dead.
        /// </summary>
        public bool DefeatCheck()
        {
            var session = Session;
            // Check if died
            RemoveDead(session);

            if (session.teamMembers.Count <= 0)
            {
                JournalEventHandler.GameOverPartyMembersDied();
                Debug.Log($"Game over");
                MapUI.instance.journalScroller.RunGameOverSequence(JournalScroller.GameOverResult.Loose);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first memorabilia of the resolved group that has no saved state yet, records
        /// it as found and announces the change. Returns null when the group is unknown or every
        /// entry is already found. Records are stored under the group's ID, while the event carries
        /// the group name that was passed in.
        /// </summary>
        public static Memorabilia.Memorabilia UnlockNextMemoribilia(SaveSlot saveSlot, string group, MapContent mapContent)
        {
            var rewardedGroup = mapContent.GetMemorabilia(group);
            if (rewardedGroup == null)
            {
                return null;
            }

            var found = saveSlot.memorabiliaFound.GetValueOrDefault(rewardedGroup.ID);
            if (found == null)
            {
                found = new SaveSlot.FoundMemorabiliaList();
                saveSlot.memorabiliaFound.Add(rewardedGroup.ID, found);
            }
            
            var item = rewardedGroup.memorabilia.FirstOrDefault(x => saveSlot.GetMemoribiliaState(rewardedGroup.ID, x.id) == null);
            if (item == null)
            {
                return null;
            }
            
            found.entries.Add(item.id, new SaveSlot.FoundMemorabiliaRecord());
            ObserverEngineScene.EventsDontCreate?.SendEvent<MemoribiliaChanged>(null, new MemoribiliaChanged
            {
                group = group,
            });

            return item;
        }

        public static void UnlockMemoribilia(SaveSlot saveSlot, string group, int id)
        {
            var found = saveSlot.memorabiliaFound.GetValueOrDefault(group);
            if (found == null)
            {
                found = new SaveSlot.FoundMemorabiliaList();
                saveSlot.memorabiliaFound.Add(group, found);
            }
            // TryAdd makes a repeated unlock leave the existing record in place; the change event
            // is still sent.
            found.entries.TryAdd(id, new SaveSlot.FoundMemorabiliaRecord());
            ObserverEngineScene.EventsDontCreate?.SendEvent<MemoribiliaChanged>(null, new MemoribiliaChanged
            {
                group = group,
            });
        }

        void UpdateTraining()
        {
            var session  = Session;
            // Idle members gain one IDLE_NODES per node and heal 8 on every third one (counts 3,
            // 6, 9); any other role resets that count to 0.
            foreach (var pc in session.teamMembers)
            {
                var idleStat = pc.stats.GetStat("IDLE_NODES");
                if (pc.teamRole == PlayerCharacter.TeamRole.Idle)
                {
                    idleStat.AddChange(1, false);
                    if (idleStat.EffectiveValue % 3 == 0)
                    {
                        pc.ChangeHealth(this, 8, false, true); // token: @heal_for_rest
                    }
                }
                else
                {
                    pc.stats.GetStat("IDLE_NODES").SetValue(0, false, false);
                }
                
                var trainingStat = pc.stats.GetStat("TRAINING_NODES");
                if (pc.teamRole == PlayerCharacter.TeamRole.Training)
                {
                    trainingStat.AddChange(1, false);
                }
                else
                {
                    // Members not in training lose 2 training progress per node, never below 0;
                    // for example 5 becomes 3, then 1, then 0.
                    trainingStat.SetValue(Math.Max(0, trainingStat.EffectiveValue-2), false, false);
                }

                if (trainingStat.EffectiveValue >= pc.TrainingRequirement())
                {
                    // training complete
                    // Note that these stat changes will generate an event on their own
                    pc.stats.GetStat("TRAINING").AddChange(1);
                    // The bonus adds the TRAINING value read after the increment above, plus one.
                    pc.stats.GetStat("FREE_INSP").AddChange(pc.stats.GetStatValue("TRAINING")+1);
                    trainingStat.SetValue(0, false, false);
                    // A finished member returns to Idle, and the training limit rises by one.
                    pc.teamRole = PlayerCharacter.TeamRole.Idle;
                    pc.stats.GetStat("TRAINING_LIMIT").AddChange(1);

                    MapUI.instance.mapRenderer.eventDisplayHander.AttemptScheduleConversation("training", session, GameData.instance.mapData, pc);
                }
            }
        }

        void OnVisitMapNode(object sender, MapRenderer.VisitMapNodeEvent e)
        {
           
        }

        void OnCombatFinished(object sender, MapCombatFinished e)
        {
            var saveSlot = Profile.GetSaveSlot();
            var currentLevel = saveSlot.mainCampaignBoss ;
            var names = new string[]
            {
                "houndwalkerCombat",
                "legionCombat",
                "silhouetteCombat",
            };
            // Only wins count. Beating the combat event at index i of names raises the saved boss
            // level to at least i + 1, so beating the second one yields level 2.
            if (e.config.combatResult.type == CombatRunner.CombatResultType.Win)
            {

                for (int i = 0; i < names.Length; i++)
                {
                    if (e.config.combatEvent?.id == names[i])
                    {
                        currentLevel = Math.Max(currentLevel, i + 1);
                    }
                }

                if (currentLevel > saveSlot.mainCampaignBoss)
                {
                    // Unlock some abilities.
                    foreach (var pc in saveSlot.session.teamMembers)
                    {
                        var unit = GameData.instance.combatData.units.ItemById(pc.combatID);
                        if (unit == null) 
                            continue;
                        if (unit.baseSkills == null || unit.unlockableBaseSkills == null)
                            continue;
                        if (pc.skills.Count >= (unit.baseSkills.Length+unit.unlockableBaseSkills.Length))
                            continue;

                        // Adds one abilityUnlock reward per missing unlockable skill below the new
                        // level. Example: 2 base skills, 3 skills owned, level 2 gives a reward
                        // for index 1 only.
                        for (int i = Math.Max(0, pc.skills.Count- unit.baseSkills.Length); i < unit.unlockableBaseSkills.Length; i++)
                        {
                            if (i >= currentLevel)
                                break;
                            var reward = new Reward();
                            reward.targetId = pc.combatID;
                            reward.resource = "abilityUnlock";
                            reward.target = Reward.RewardTarget.CharacterId;
                            e.config.combatResult.extraRewards ??= new(); // compounded

                            e.config.combatResult.extraRewards.Add(reward);
                        }
                    }
                    
                    

                    // Saved only when the level went up, so replaying an earlier boss changes
                    // neither the level nor the story flag.
                    saveSlot.mainCampaignBoss = currentLevel;
                    saveSlot.session.storyFlags["cw.first_boss_just_beat"] = currentLevel;
                }
            }
        }

        public void SetupGameRules()
        {
            var session = Session;
            // Only a session with a campaign id gets rules, and a null result from PrepareScenario
            // leaves the existing GameRules untouched.
            if (!string.IsNullOrEmpty(session.campaignId))
            {
                var combatData = SingletonTemplate<GameData>.instance.combatData;
                var scenario = combatData.scenarios.ItemById(session.campaignId);
                scenario = CampaignRules.PrepareScenario(scenario, combatData);
                
                if (scenario != null)
                {
                    session.GameRules = scenario;
                }
            }
        }

        public void RefreshAbilityCodex(PlayerCharacter pc)
        {
            foreach(var ability in pc.skills)
                SaveSlot.abilityCodex.GetState(ability).encountered = true;
        }

        void RefreshAbilityCodex()
        {
            var session = Session;
            foreach (var character in session.teamMembers)
            {
                RefreshAbilityCodex(character);
            }
        }

        void OnStatusEffectStart(object o, StatusEffectStartEvent evStart)
        {
            var id = evStart?.effect?.config?.id;
            if (id!=null)
                SaveSlot.statusEffectCodex.GetState(id).encountered = true;
        }

        void OnUnitSpawn(object o, CombatUnitSpawnEvent ev)
        {
            var config = ev.unit?.config;
            if (config == null)
                return;
            // Units tagged NoCodex are never recorded, and only units on side 1 go into the enemy
            // codex.
            if (config.tags.Contains("NoCodex"))
                return;
            
            if(ev.unit.side == 1)
                SaveSlot.enemyCodex.GetState(config.id).encountered = true;
        }
    }
}
