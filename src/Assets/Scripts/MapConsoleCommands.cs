/*
 * Debug console commands, registered with the CommandTerminal library, that let a developer
 * inspect and change the running map-phase game: resources, team members and their stats and
 * skills, conversations, map events, the story journal, codex and achievement records, and
 * save-slot progress. The string in each TerminalArg attribute matches one of the small lookup
 * methods at the top, which fetch the session, the session runtime, the map UI singleton or a team
 * member by id. The remaining parameters are the typed console arguments. Most commands validate
 * first and report problems through Terminal.Shell.IssueErrorMessage, returning before anything is
 * changed. A serializable XML description of one map point closes the file.
 */
using NorviVan.Data;
using NorviVan.MapGraph;
using System.Collections.Generic;
using NorviVan.Achievements;
using NorviVan.Conversations;
using NorviVan.UI;
using CommandTerminal;
using Rewired;
using UnityEngine;

namespace NorviVan
{
    /// <summary>
    /// Only static methods live here. All state they read or change belongs to the session, the
    /// save slot or scene singletons.
    /// </summary>
    static class MapConsoleCommands
    {
        static GameSession GetSession()
        {
            return Profile.GetSession();
        }

        /// <summary>
        /// Hands back the runtime's instanceDontCreate property. IncreasePartyMetaProgress is the
        /// only command here that checks the result for null.
        /// </summary>
        static SessionRuntime GetSessionRuntime()
        {
            return SessionRuntime.instanceDontCreate;
        }

        static MapUI GetMapUI()
        {
            return SceneSingleton<MapUI>.instance;
        }
        
        
        /// <summary>
        /// Reads the argument as a string first. If that read raised a terminal error, it returns
        /// null without a lookup. Otherwise the session's combat-id lookup result is passed back
        /// unchanged.
        /// </summary>
        static PlayerCharacter CharacterById(CommandArg arg)
        {
            var id = arg.String;
            if (Terminal.IssuedError)
                return null;
            return Profile.GetSession().GetCharacterByCombatId(id);
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void PrintTime(GameSession session)
        {
            // The null-coalescing guard means a null time format logs an empty line rather than
            // passing null to the logger.
            Debug.Log(session.time.GetTimeFormat() ?? "");
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void GetResource(GameSession session, string resource, int amount = 1)
        {
            // The amount is not checked, so a negative value is handed on as is. With no amount
            // given, the default of 1 applies.
            session.resources.ChangeResoruceBy(resource, amount);
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void PrintTeam(GameSession session)
        {
            // One line per member in the form "id HP:current/max".
            foreach (var character in session.teamMembers)
                MonoBehaviour.print($"{character.combatID} HP:{character.health}/{character.maxHealth}");
        }


        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void SwitchMap(GameSession session, string name, bool resetCurrent = false)
        {
            // Both checks come before any session field is written, so a rejected map name leaves
            // the session exactly as it was.
            var resources = SceneSingleton<GameplayResources>.instance;
            if (resources == null)
            {
                Terminal.Shell.IssueErrorMessage("Gameplay resources not found");
                return;
            }

            if (!resources.HasMap(name))
            {
                Terminal.Shell.IssueErrorMessage($"Map '{name}' not found");
                return;
            }

            if (resetCurrent)
            {
                // The reset applies only when reloading the map that is already loaded.
                // lastInitializedMap is overwritten so it no longer equals this map's name.
                // Switching to a different map ignores resetCurrent.
                if (name == session.loadedMapName)
                {
                    session.lastInitializedMap = "-1";
                }
            }

            // The override flag and the map name are written to the session before the scene
            // switch is requested.
            session.mapOverrde = true;
            session.loadedMapName = name;
            SingletonTemplate<SceneSwitcher>.instance.SwitchScene(SceneSwitcher.MAP_SCENE, true, false);
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void SwitchCampaignLevel(GameSession session, string name, bool reloadMap = true)
        {
            // An unknown level name is rejected before campaignNode is touched.
            if (session.GameRules.GetLevelNode(name) == null)
            {
                Terminal.Shell.IssueErrorMessage($"Level not found");
                return;
            }

            session.campaignNode = name;
            // When reloadMap is true (the default), both map fields are cleared to null. This
            // leaves no loaded or initialized map name carried over from the previous level.
            if (reloadMap)
            {
                session.loadedMapName = null;
                session.lastInitializedMap = null;
            }

            SingletonTemplate<SceneSwitcher>.instance.SwitchScene(SceneSwitcher.MAP_SCENE, true, false);
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void AddStat(GameSession session, int id, string statName, int amount)
        {
            // id is a zero-based index into teamMembers, not a combat id. With three members, 0, 1
            // and 2 are accepted and 3 is rejected.
            if (id < 0 || id >= session.teamMembers.Count)
            {
                Terminal.Shell.IssueErrorMessage("Bad id");
                return;
            }

            var character = session.teamMembers[id];
            var stat = character.stats.GetStat(statName);
            // After the stat change is added, the character is refreshed from its stats.
            stat.AddChange(amount, false);
            character.RefreshFromStats();
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        [TerminalArg("CharacterById")]
        static void AddSkill(GameSession session, PlayerCharacter character, string skillId)
        {
            var data = SingletonTemplate<GameData>.instance.combatData;
            // The skill id must exist in the ability table, otherwise nothing is added.
            if (!data.AbilityById.ContainsKey(skillId))
            {
                Terminal.Shell.IssueErrorMessage("Bad id");
                return;
            }

            // The contains check keeps the skill list free of duplicates, so repeating the command
            // is harmless.
            if (!character.skills.Contains(skillId))
                character.skills.Add(skillId);
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        [TerminalArg("CharacterById")]
        static void UpgradeSkill(GameSession session, PlayerCharacter character, string skillId)
        {
            var data = SingletonTemplate<GameData>.instance.combatData;
            // Only skills the character already owns can be queued. Each id appears at most once
            // in the pending upgrade list.
            if (!character.skills.Contains(skillId))
            {
                Terminal.Shell.IssueErrorMessage("Don't have the skill");
                return;
            }


            if (!character.pendingUpgradableAbilities.Contains(skillId))
                character.pendingUpgradableAbilities.Add(skillId);
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void AddTeamMemberMap(SessionRuntime sessionRuntime, string id)
        {
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            // Two guards run in order: the id must not already be on the team, and a combat unit
            // with that id must exist. Only then is the runtime asked to add the member.
            var check = sessionRuntime.Session.teamMembers.Find(x => x.combatID == id);
            if (check != null)
            {
                Terminal.Shell.IssueErrorMessage($"Team member '{id}' already exists");
                return;
            }

            if (combatData.units.ItemById(id) == null)
            {
                Terminal.Shell.IssueErrorMessage($"Combat unit with specified ID not found");
                return;
            }

            sessionRuntime.AddTeamMember(id);
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void TestAddAllTeamMembers(SessionRuntime sessionRuntime)
        {
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            // Non-playable units are skipped. Each remaining unit goes through AddTeamMemberMap,
            // so units already on the team only produce an error message instead of a duplicate.
            foreach (var unit in combatData.units.items)
            {
                if (!unit.playable)
                    continue;
                AddTeamMemberMap(sessionRuntime, unit.id);
            }
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        [TerminalArg("CharacterById")]
        static void MapUpgradeAbility(GameSession session, PlayerCharacter character = null)
        {
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            var reward = new Reward();
            reward.resource = "abilityUpgrade";
            // The event context's last character is saved here and restored after the reward is
            // given. Retargeting the reward at a chosen character therefore does not leave the
            // session pointing at that character.
            var preLastChar = session.eventContext.lastCharacter;
            // With a character, the reward targets the event's last character, which was just set
            // to that character's id. Without one, the reward uses the default target.
            if (character != null)
            {
                session.eventContext.lastCharacter = character.combatID;
                reward.target = Reward.RewardTarget.EventLastCharacter;
            }
            else
            {
                reward.target = Reward.RewardTarget.Default;
            }

            MapRewardMenu.GiveAbilityUpgradeReward(reward, silent: false);
            session.eventContext.lastCharacter = preLastChar;
        }

        /// <summary>
        /// NotNull = false lets the character argument resolve to null, which selects the default
        /// reward target below.
        /// </summary>
        [RegisterCommand]
        [TerminalArg("GetSession")]
        [TerminalArg("CharacterById", NotNull = false)]
        static void MapUnlockNewAbility(GameSession session, PlayerCharacter character)
        {
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            var reward = new Reward();
            reward.resource = "abilityUnlock";
            // Same save, retarget and restore pattern as MapUpgradeAbility, but this one goes
            // through the ability-unlock reward path.
            var preLastChar = session.eventContext.lastCharacter;
            if (character != null)
            {
                session.eventContext.lastCharacter = character.combatID;
                reward.target = Reward.RewardTarget.EventLastCharacter;
            }
            else
            {
                reward.target = Reward.RewardTarget.Default;
            }

            MapRewardMenu.GiveAbilityUnlockReward(reward, silent: false);
            session.eventContext.lastCharacter = preLastChar;
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void AddArtifact(SessionRuntime session, string id)
        {
            // The runtime's boolean result is the only failure signal. False produces an error
            // message.
            if (!session.AddArtifact(id))
                Terminal.Shell.IssueErrorMessage("Failed to add artifact");
        }

        [RegisterCommand]
        [TerminalArg("GetMapUI")]
        static void JournalScrollTest(MapUI mapUI)
        {
            mapUI.journalScroller.OpenJournal(true);
        }
        
        [RegisterCommand]
        [TerminalArg("GetMapUI")]
        static void ShowMemorabiliaWindow(MapUI mapUI)
        {
            mapUI.memorabiliaListWindow.GetComponent<SimpleMenu>().Open();
        }

        /// <summary>
        /// No resolver attribute is used; the map UI singleton is read directly. win = true maps to
        /// the Win result and anything else to Loose.
        /// </summary>
        [RegisterCommand]
        static void TriggerGameOver(bool win = false)
        {
            SceneSingleton<MapUI>.instance.journalScroller.RunGameOverSequence(win ? JournalScroller.GameOverResult.Win : JournalScroller.GameOverResult.Loose);
        }
        
        /// <summary>
        /// Fills the journal with a fixed sample story. It mixes plain text records, three combat
        /// log records and ten day-travel log records (all with empty text), with two Daybreak
        /// calls splitting the story into three days.
        /// </summary>
        [RegisterCommand]
        static void JournalTestNotes()
        {
            var session = GetSession();
            session.storyJournal.AppendPlainTextRecord("Anna meets Jānis. They decide to work as a group.");
            for (int i = 0; i < 3; i++)
                session.storyJournal.AddLogRecord(new StoryJournal.JournalLogRecord("", StoryJournal.JournalEntryType.Combat, StoryJournal.JournalEventTag.None));
            session.storyJournal.AppendPlainTextRecord("The group find a pharmacy and loots it.");
            session.storyJournal.AppendPlainTextRecord("The group meets Katerina on her way towards the ferry. She agrees to join them.");
            session.storyJournal.Daybreak();
            for (int i = 0; i < 10; i++)
                session.storyJournal.AddLogRecord(new StoryJournal.JournalLogRecord("", StoryJournal.JournalEntryType.DayTravel, StoryJournal.JournalEventTag.None));
            session.storyJournal.AppendPlainTextRecord("The group saves a family of survivors. Katerina kills the infected grandmother.");
            session.storyJournal.AppendPlainTextRecord("Jānis accuses Katerina of manslaughter.");
            session.storyJournal.AppendPlainTextRecord("Katerina became angry with Jānis.");
            session.storyJournal.AppendPlainTextRecord("Jānis is wounded during the combat and dies.");
            session.storyJournal.AppendPlainTextRecord("The group carries on towards the bridge over Daugava. They stay in a room overnight.");
            session.storyJournal.Daybreak();
            session.storyJournal.AppendPlainTextRecord("The group has a multiple encounters with infected.");
            session.storyJournal.AppendPlainTextRecord("Ginger is wounded and dies.");
            session.storyJournal.AppendPlainTextRecord("Katerina dies from her wounds.");
            session.storyJournal.AppendPlainTextRecord("Our story ends here. We should have stayed home.");
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        [TerminalArg("CharacterById")]
        static void FeelEmotion(GameSession session, PlayerCharacter character, string emotionName)
        {
            // Enum.Parse matches the name case-sensitively. A name that matches no Emotion member
            // throws before the character is touched.
            Emotion emotion = (Emotion) System.Enum.Parse(typeof(Emotion), emotionName);
            var data = SingletonTemplate<GameData>.instance.combatData;
            if (character != null)
                character.FeelEmotion(emotion);
        }

        /// <summary>
        /// The second character slot accepts a missing character, while the first does not. Null
        /// slots are skipped when building the participant list.
        /// </summary>
        [RegisterCommand(Help = "Use _ when conversation has less than maximum participants")]
        [TerminalArg("GetSession")]
        [TerminalArg("GetMapUI")]
        [TerminalArg("CharacterById")]
        [TerminalArg("CharacterById", NotNull = false)]
        static void RunConversation(GameSession session, MapUI mapUI, PlayerCharacter c1, PlayerCharacter c2, string conversationId)
        {
            var lastMap = mapUI.mapRenderer.loadedMapData;
            // The conversation is looked up only in the conversations of the map currently loaded
            // in the renderer.
            var eventData = lastMap.content.conversations.ItemById(conversationId);
            if (eventData == null)
            {
                Terminal.Shell.IssueErrorMessage($"Conversation '{conversationId}' not found");
                return;
            }

            var run = new ConversationEngine.TriggeredConversationEvent()
            {
                participants = new List<PlayerCharacter>(),
                eventData = eventData,
            };
            if (c1 != null)
                run.participants.Add(c1);
            if (c2 != null)
                run.participants.Add(c2);


            // The built list must match the number of participants the conversation declares. For
            // example, a two-participant conversation run with only the first character gives
            // "expected 2 got 1" and nothing is shown.
            if (run.participants.Count != eventData.particpants.Length)
            {
                Terminal.Shell.IssueErrorMessage(
                    $"Participant count mismatch, expected {eventData.particpants.Length} got {run.participants.Count}");
                return;
            }
            
            var eventDisplayHandler = mapUI.mapRenderer.eventDisplayHander;
            eventDisplayHandler.conversationDisplay.Show(eventDisplayHandler.conversationEngine, session, run,
                mapUI.mapRenderer.eventDisplayHander.resources);
        }


        [RegisterCommand(Help = "Use _ when conversation has less than maximum participants")]
        [TerminalArg("GetSession")]
        [TerminalArg("GetMapUI")]
        static void ConversationTrigger(GameSession session, MapUI mapUI, string trigger, string lastActiveOverride = "_", bool ignoreSeen = false)
        {
            var lastMap = mapUI.mapRenderer.loadedMapData;
            ConversationEngine.TriggeredConversationEvent triggered = null;
            // "_" means no override. Any other value is looked up and, if found, becomes the event
            // context's last character, and it is not restored afterwards. An unknown id only
            // reports an error; the trigger still runs with the existing last character.
            if (lastActiveOverride != "_")
            {
                var overrideChar = session.GetCharacterByCombatId(lastActiveOverride);
                if (overrideChar != null)
                {
                    session.eventContext.lastCharacter = overrideChar.combatID;
                }

                else
                {
                    Terminal.Shell.IssueErrorMessage($"Player character '{lastActiveOverride}' not found");
                }
            }

            
            var eventDisplayHandler = mapUI.mapRenderer.eventDisplayHander;
            var engine = eventDisplayHandler.conversationEngine;
            
            // With ignoreSeen, TriggerEvent gets a fresh empty set instead of the session's
            // triggered-conversation set, so the session's record of seen conversations is not
            // consulted. A null result means no conversation was chosen.
            triggered = engine.TriggerEvent(trigger, lastMap.content.conversations, session,
                ignoreSeen ? new HashSet<string>() : session.triggeredConversations);
            if (triggered == null)
            {
                Terminal.Shell.IssueErrorMessage($"No relevant conversation found");
                return;
            }
            
            eventDisplayHandler.conversationDisplay.Show(engine, session, triggered,
                eventDisplayHandler.resources);
        }

        /// <summary>
        /// Accepts up to 30 arguments, since each word of the note arrives as a separate argument.
        /// </summary>
        [RegisterCommand(MaxArgCount = 30)]
        static void JournalAddNote(CommandArg[] args)
        {
            var session = GetSession();
            var note = "";
            // Words are joined with single spaces. The args "found", "a", "car" become "found a
            // car". With no args, an empty record is appended.
            foreach (var arg in args)
            {
                if (note != "")
                    note += " ";
                note += arg.ToString();
            }

            session.storyJournal.AppendPlainTextRecord(note);
        }


        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void EndDay(GameSession session)
        {
            // Ending the day is done by starting the next one through GameSessionActions.StartDay.
            GameSessionActions.StartDay(session);
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void IncreasePartyMetaProgress(SessionRuntime runtime, int exp, string id = "")
        {
            if (runtime == null)
                return;
            // An empty id (the default) gives every current team member the same exp. Otherwise
            // only the named character id receives it.
            if (id == "")
            {
                foreach (var character in runtime.Session.teamMembers)
                {
                    runtime.IncreaseCharacterMetaProgress(character.combatID, exp);
                }
            }
            else
            {
                runtime.IncreaseCharacterMetaProgress(id, exp);
            }
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void UnlockMax(SessionRuntime runtime)
        {
            var combatData = SingletonTemplate<GameData>.instance?.combatData;
            if (combatData == null)
                return;
            // Only playable units with persistent unlock data are raised. Each gets exactly the
            // MaxXP of its own unlock data.
            foreach (var unit in combatData.unitList)
            {
                if (!unit.playable)
                    continue;
                if (unit?.lore.persistentUnlocks != null)
                    runtime.IncreaseCharacterMetaProgress(unit.id, unit.lore.persistentUnlocks.MaxXP());               
            }
        }

        [RegisterCommand]
        static void UnlockBossVictory(int boss = -1)
        {
            var save = Profile.GetSaveSlot();
            // A negative value, including the default -1, only prints the stored boss value. Zero
            // and above overwrite it in the save slot.
            if (boss < 0)
            {
                Terminal.Log($"Currently value: {save.mainCampaignBoss}");
                return;
            }
            save.mainCampaignBoss = boss;
        }

        
        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void GetMapDifficulty(GameSession session)
        {
            // Uses the terminal's format-string overload, so the difficulty is substituted for
            // {0}.
            Terminal.Log("Current difficulty:{0}", session.currentDifficulty);
        }

        [RegisterCommand]
        [TerminalArg("GetSession")]
        static void SetMapDifficulty(GameSession session, int difficulty)
        {
            // No range check is applied; any int is stored and then echoed back.
            session.currentDifficulty = difficulty;
            Terminal.Log("Current difficulty:{0}", session.currentDifficulty);
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        [TerminalArg("CharacterById")]
        static void ChangeHealthRawMap(SessionRuntime session, PlayerCharacter character, int d)
        {
            // d is a signed delta. Negative values reduce health, and the runtime is passed along
            // with it.
            character.ChangeHealth(session, d);
        }


        [RegisterCommand]
        [TerminalArg("GetMapUI")]
        static void EnableEvents(MapUI mapUI, bool enable)
        {
            // Unity's object truth test, so a missing or destroyed renderer makes the command do
            // nothing.
            if (!mapUI.mapRenderer)
                return;
            // The stored flag is the inverse of the argument: enable = true clears disableEvents.
            mapUI.mapRenderer.disableEvents = !enable;
        }
        
        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void EnableCombats(SessionRuntime session, bool enable)
        {
            // Same inversion as EnableEvents, applied to the runtime's combat switch.
            session.disableCombats = !enable;
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void DumpStats(SessionRuntime session)
        {
            Terminal.Log($"CombatDifficulty: {session.Session.currentDifficulty}");
            Terminal.Log($"TrinketPoints: {session.Session.trinketPoints}");
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void TrinketPoints(SessionRuntime session, float change = 0)
        {
            // The default change of 0 turns this into a plain readout of the current trinket
            // points.
            session.Session.trinketPoints += change;
            Terminal.Log($"TrinketPoints: {session.Session.trinketPoints}");
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void TeamInfo(SessionRuntime session)
        {
            foreach (var character in session.Session.teamMembers)
            {
                Terminal.Log($"{character.combatID} HP:{character.health}/{character.maxHealth}");
                Terminal.Log($" role: {character.teamRole} {character.rolePosition}");
                Terminal.Log($" Stats:");
                foreach (var stat in character.stats.List)
                {
                    // Each stat prints its effective value followed by its parts, for example "12
                    // (10+2)" for base 10 with modification 2.
                    Terminal.Log($"    {stat.Key} {stat.Value.EffectiveValue} ({stat.Value.baseValue}+{stat.Value.modification})");
                }

                var skills = "";
                foreach (var skill in character.skills)
                {
                    // Skills are concatenated with a leading space each, so the line reads "
                    // Skills:  a b" with the ids separated by spaces.
                    skills += " " + skill;
                }
                Terminal.Log($" Skills: " + skills);
            }
            
        }
        
        [RegisterCommand]
        static void Ascension(int val = -3)
        {
            var slot = Profile.GetSaveSlot();
            // Values at or below -3, including the default, only print the stored ascension. -2,
            // -1 and anything higher are written to the save slot.
            if (val <= -3)
            {
                Terminal.Log($"Ascension completed: {slot.ascension}");
                return;
            }

            slot.ascension = val;
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        [TerminalArg("GetMapUI")]
        static void MapEvent(SessionRuntime session, MapUI mapUI, string eventId)
        {
            var mapRenderer = mapUI.mapRenderer;
            var eventDisplayHandler = mapRenderer.eventDisplayHander;
            // A new event is refused while the event context's stack still holds an unfinished
            // event.
            if (session.Session.eventContext.eventStack.Count > 0)
            {
                Terminal.Shell.IssueErrorMessage("Can run new event while previous is still active.");
                return;
            }
            var evt = mapUI.mapRenderer.loadedMapData.content.GetEvent(eventId);
            if (evt == null)
            {
                Terminal.Shell.IssueErrorMessage("Event not found.");
                return;
            }
            // Both the repetition check and the condition are only printed. The event is shown
            // below whatever they report. A missing condition counts as fulfilled.
            var repetition = MapGenerator.CheckVisitRepetition(evt, session.Session);
            MonoBehaviour.print("Repetition: " + (repetition ? "good" : "limit reached"));
            var fulfills = true;
            if (evt.condition != null)
            {
                fulfills = evt.condition.EvalBool(session.ExpressionContext);
            }
            MonoBehaviour.print($"Requiremetns: {fulfills}");
            eventDisplayHandler.ShowEvent(eventId, session.Session, mapRenderer.loadedMapData, null);
        }
        
        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        [TerminalArg("GetMapUI")]
        static void EventCandidates(SessionRuntime sessionRuntime, MapUI mapUI, bool showRecentlyUsed = false, bool ignoreNodeType = false)
        {
            var session = sessionRuntime.Session;
            var mapRenderer = mapUI.mapRenderer;
            var eventDisplayHandler = mapRenderer.eventDisplayHander;
            
            var nodeId = session.currentMapPosition;
            // The current node is marked not completed, not visited and without an event before
            // candidates are gathered. The object used is the one returned by Copy(), and it is
            // not written back into mapState.
            var node = session.mapState.nodes[nodeId].Copy();
            node.completed = node.visited = false;
            node.eventId = null;
            
            var pointId = node.pointId;
            // A non-empty content node takes the place of the node's own point id when looking up
            // the map point.
            if (!string.IsNullOrEmpty(node.contentNode))
            {
                pointId = node.contentNode;
            }

            var loaded = mapUI.mapRenderer.loadedMapData;
            var point = loaded.baseMapData.PointDict.GetValueOrDefault(pointId);
            List<MapEventData> cand = new List<MapEventData>();
            List<MapEventData> intereseting = new List<MapEventData>();    
            List<MapEventData> recentlyUsed = new List<MapEventData>();    
            // The three lists are filled by PrepareNodeCandidates. Interesting and regular
            // candidates are always listed, recently used ones only on request, and the totals
            // line always reports all three counts.
            MapGenerator.PrepareNodeCandidates(point, node, session, loaded.content, ignoreNodeType, cand, intereseting, recentlyUsed);
            Terminal.Log("Interesting events:");
            foreach (var eventData in intereseting)
            {
                Debug.Log("   " + eventData.id);
            }
            Terminal.Log("regular events:");
            foreach (var eventData in cand)
            {
                Debug.Log("   " + eventData.id);
            }

            if (showRecentlyUsed)
            {
                Terminal.Log("recently used events:");
                foreach (var eventData in recentlyUsed)
                {
                    Debug.Log("   " + eventData.id);
                }
            }
            Terminal.Log($"Total: intereseting:{intereseting.Count}, regular:{cand.Count} recentlyUsed:{recentlyUsed.Count}");
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void Flags(SessionRuntime session)
        {
            foreach (var flag in session.Session.storyFlags)
            {
                MonoBehaviour.print($"{flag.Key}: {flag.Value}");
            }
        }


        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void SetStoryFlag(SessionRuntime session, string name, int value)
        {
            // A value of 0 removes the key instead of storing it. Setting a flag to zero and
            // deleting it therefore leave the same state.
            if (value == 0)
            {
                session.Session.storyFlags.Remove(name);
            }
            else
            {
                session.Session.storyFlags[name] = value;
            }
        }


        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void CodexUnlockMax(SessionRuntime session, bool half = false)
        {
            // partial alternates after every entry and is never reset between tabs, so with half
            // the pattern continues across tabs. For example, three trinket entries get false,
            // true, false, and the first status-effect entry then gets true.
            var partial = false;

            // FindObjectsInactive.Include also finds tab components on inactive objects. A tab
            // that is absent or has no entries yet only logs a warning.
            var tab = GameObject.FindAnyObjectByType<CodexTrinketTab>(FindObjectsInactive.Include);
            if (tab != null && tab.allEntries != null && tab.allEntries.Count > 0)
            {
                foreach (var entry in tab.allEntries)
                {
                    entry.state.encountered = half ? partial : true;
                    partial = !partial;
                }
            }
            else
            {
                Debug.LogWarning("trinkets not openeded");
            }
            
            var tab2 = GameObject.FindAnyObjectByType<CodexStatusEffectTab>(FindObjectsInactive.Include);
            if (tab2 != null && tab2.allEntries != null && tab2.allEntries.Count > 0)
            {
                foreach (var entry in tab2.allEntries)
                {
                    entry.state.encountered = half ? partial : true;
                    partial = !partial;
                }
            }
            else
            {
                Debug.LogWarning("status effects not openeded");
            }
            
            var tab3 = GameObject.FindAnyObjectByType<CodexEnemyTab>(FindObjectsInactive.Include);
            if (tab3 != null && tab3.allEntries != null && tab3.allEntries.Count > 0)
            {
                foreach (var entry in tab3.allEntries)
                {
                    entry.state.encountered = half ? partial : true;
                    partial = !partial;
                }
            }
            else
            {
                Debug.LogWarning("enemies not openeded");
            }
            
            var tab4 = GameObject.FindAnyObjectByType<CodexSurvivorTab>(FindObjectsInactive.Include);
            if (tab4 != null && tab4.allEntries != null && tab4.allEntries.Count > 0)
            {
                foreach (var entry in tab4.allEntries)
                {
                    entry.state.encountered = half ? partial : true;
                    partial = !partial;
                }
            }
            else
            {
                Debug.LogWarning("survivors not openeded");
            }
            
            // Ability codex entries are read from the save slot rather than a UI tab, and all of
            // them are marked encountered even when half is set.
            foreach (var ability in session.SaveSlot.abilityCodex.state)
            {
                ability.Value.encountered = true;
            }
        }
        
        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void CodexClear(SessionRuntime session)
        {
            // All five codex state collections in the save slot are emptied.
            var slot =  session.SaveSlot;
            slot.trinketCodex.state.Clear();
            slot.statusEffectCodex.state.Clear();
            slot.enemyCodex.state.Clear();
            slot.survivorCodex.state.Clear();
            slot.abilityCodex.state.Clear();
        }

        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void TestWipeAchievements(SessionRuntime session, int magicNumber, bool achievmentsAndStats)
        {
            // Any value other than 1111 only logs a warning, so a mistyped call cannot wipe
            // progress.
            if (magicNumber != 1111)
            {
                Debug.LogWarning("wrong number");
                return;
            }

            // The local achievement state is replaced and the tracker is set up again from the
            // save slot, whether or not dev tools are enabled. Only the platform reset depends on
            // DevToolsEnabled, and achievmentsAndStats picks between all stats and achievements
            // only.
            session.SaveSlot.achievements = new AchievementState();
            SingletonTemplate<AchievementTracker>.instance.Setup(session.SaveSlot);
            if (DevTools.DevToolsEnabled)
                Profile.getInstance().platformInterface.ResetAchievments(achievmentsAndStats ? PlatformInterface.StatGroup.All : PlatformInterface.StatGroup.Achievments);
            else
                Debug.LogWarning("not possible");
        }
        
        [RegisterCommand]
        [TerminalArg("GetSessionRuntime")]
        static void ListAchievments(SessionRuntime session)
        {
            // Local progression counts print first, one "key: count" line each, followed by the
            // platform's own dump.
            foreach (var achievementEntry in session.SaveSlot.achievements.progression)
                Debug.Log($"{achievementEntry.Key}: {achievementEntry.Value.count}");
            Debug.Log($"platform achievments: ");
            Profile.getInstance().platformInterface.DumpAchievments();
        }

        [RegisterCommand]
        static void TestOnboarding(string id)
        {
            // FindObjectOfType searches only active objects. If no onboarding system is active,
            // the command does nothing.
            var onboard = Object.FindObjectOfType<OnboardingSystem>();
            if (onboard != null)
            {
                onboard.ShowHelpDataPopup(id);
            }
        }
    }

    /// <summary>
    /// Map point data shaped for XmlSerializer. The scalar fields become XML attributes. The
    /// DefaultValue attributes let the serializer leave out any attribute whose value equals the
    /// stated default.
    /// </summary>
    [System.Serializable]
    public class XmlMapPointDesc
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool starting;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string id;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute("")]
        public string group = "";

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float x;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float y;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool empty;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute("")]
        public string eventId = "";

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(WaypointType.NONE)]
        public WaypointType waypointType = WaypointType.NONE;

        /// <summary>
        /// Serialized as a child array element whose items are each named "tag".
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("tag")]
        public string[] possibleTags;

        [System.ComponentModel.DefaultValueAttribute(null)]
        public TagSet otherTags = null;
        
        
        /// <summary>
        /// A read-only property, so XmlSerializer skips it. It is rebuilt from x and y on each
        /// access.
        /// </summary>
        public Vector2 position => new Vector2(x, y);
    }
}
