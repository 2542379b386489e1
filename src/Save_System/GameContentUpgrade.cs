/*
 * Brings older saves up to the current content by version number. Each migration runs when the
 * saved version is below its threshold. The blocks are independent ifs in ascending order, so a
 * very old save passes through every later step in turn. The session overload renames and removes
 * events across the event stack, the visited sets and the placed map nodes, sets campaign nodes
 * and merges stats. The slot overload moves old onboarding flags into help entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan
{
    internal static class GameContentUpgrade
    {
        /// <summary>
        /// Adds newName only when old was present. A set ignores duplicates, so several old names
        /// mapped to one new name leave a single entry.
        /// </summary>
        private static void ReplaceStringInHashSet(HashSet<string> set, string old, string newName)
        {
            if (set.Contains(old))
            {
                set.Remove(old);
                set.Add(newName);
            }
        }

        /// <summary>
        /// Updates all four places an event id is stored, so the renamed event stays consistent
        /// wherever the session refers to it.
        /// </summary>
        private static void RenameEvent(GameSession session, string oldName, string newName)
        {
            // Replace in event stack
            var list = session.eventContext.eventStack;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].id == oldName)
                {
                    var item = list[i];
                    item.id = newName;
                    // Writes the modified item back into the list, which keeps the change if stack
                    // entries are value types.
                    list[i] = item;
                }
            }

            // Replace in visitedEvents
            ReplaceStringInHashSet(session.visitedEvents, oldName, newName);

            // Replace in mapState.visitedEvents
            ReplaceStringInHashSet(session.mapState.visitedEvents, oldName, newName);

            // Replace in placed events
            ReplacePlacedEvents(session, oldName, newName);
        }

        /// <summary>
        /// Clears the entire stack, not just the matching entries, whenever any entry has the given
        /// id.
        /// </summary>
        private static void KillStackEvent(GameSession session, string eventId)
        {
            // Kill a modified in progress event.
            // Clearing the stack is fine because nested events won't return to
            // the stack anyways due to it using the stack index to keep track
            // of the current event progress.
            bool found = false;
            var list = session.eventContext.eventStack;
            for (int i = 0; i < list.Count; i++)
            {
                if(list[i].id == eventId) found = true;
            }

            if (found)
            {
                Debug.Log("Removing modified in progress events '" + eventId + "'");
                list.Clear();
            }
        }

        private static void ReplacePlacedEvents(GameSession session, string oldName, string newName)
        {
            // nodes dict values are by-ref (class) so we mutate eventId in-place.
            foreach (var kvp in session.mapState.nodes)
            {
                if (kvp.Value.eventId == oldName)
                {
                    kvp.Value.eventId = newName;
                }
            }
        }

        internal static void UpgradeContent(GameSession session, int version)
        {
            // For example, in a version 16 save both basicCombatMarket and basicCombatStore become
            // basicCombatCity in every place an event id is stored.
            if (version < 17)
            {
                // 2022_02_11_CoastalArea: Event rename migration
                RenameEvent(session, "basicCombatMarket", "basicCombatCity");
                RenameEvent(session, "basicCombatHospital", "basicCombatCity");
                RenameEvent(session, "basicCombatStore", "basicCombatCity");
                RenameEvent(session, "easyCombatBusStop", "easyCombatCity");
                RenameEvent(session, "easyCombatMarket", "easyCombatCity");
            }

            if (version < 43)
            {
                // Campaign branching rework
                V43CampaignChanges(session, version);
            }

            if (version < 47)
            {
                // v0.10.1 Event fixes — kill modified in-progress events
                V47V0_10_1_EventFixes(session, version);
            }

            if (version < 48)
            {
                // Power merge: set power from the higher of strength and skill
                V48_PowerMerge(session, version);
            }
        }

        internal static void UpgradeContent(SaveSlot slot, int version)
        {
            if (version < 29)
            {
                UpgradeOnboardingV29(slot, version);
            }
        }

        private static void UpgradeOnboardingV29(SaveSlot slot, int version)
        {
            var state = slot.tutorialState;
            // Removes the old flag and unlocks its replacement entry with seen left false. An old
            // flag that is absent from the save produces no entry.
            void MoveFlag(string id, string newId)
            {
                if (state.flags.ContainsKey(id))
                {
                    state.flags.Remove(id);
                    // unlock the new help entry but mark it as not seen
                    state.GetHelpEntry(newId).unlocked = true;
                }
            }

            MoveFlag("first_player_combat_move", OnboardingSystem.State.ENTRY_ABILITY_TUTORIAL1);
            MoveFlag("timeline_tutorial", OnboardingSystem.State.ENTRY_TIMELINE_TUTORIAL);
            MoveFlag("focus_intro", OnboardingSystem.State.ENTRY_FOCUS_TUTORIAL1);

        }

        private static void V43CampaignChanges(GameSession session, int version)
        {
            // Set campaignNode from loadedMapName
            switch (session.loadedMapName)
            {
                // Map names not listed here leave campaignNode as it was.
                case "TutorialMap.xml":
                    session.campaignNode = "tut";
                    break;
                case "BranchingMap":
                    session.campaignNode = "r1";
                    break;
                case "TowerMap":
                    session.campaignNode = "r2";
                    break;
                case "LeavingR":
                    session.campaignNode = "r3";
                    break;
                case "Liepaja":
                    session.campaignNode = "end";
                    break;
            }

            // Rename migration for what's left of campaign map point
            RenameEvent(session, "nextmap", "nextMap0");
            // Several legacy names all collapse into "nextMap0".
            RenameEvent(session, "nextMap", "nextMap0");
            RenameEvent(session, "endTutorial", "nextMap0");
            RenameEvent(session, "goToTowerMap", "nextMap0");

            // fix R3 game over softlock
            if (session.loadedMapName == "LeavingR")
            {
                // Only placed nodes are changed; these ids stay as they are on the stack and in
                // the visited sets.
                ReplacePlacedEvents(session, "silhouetteEvent", "nextMap0");
                ReplacePlacedEvents(session, "gameOverFerry", "nextMap0");

                // stuck in resistance territory if inside event nextMap0
                var vmap = session.lastInitializedMap;
                var location = session.currentMapPosition;
                // A player standing on n72 or n73 of the LeavingR map is moved to the "end" node,
                // and loadedMapName is cleared.
                if (vmap == "LeavingR" &&
                    (location == "n72" || location == "n73"))
                {
                    session.campaignNode = "end";
                    session.loadedMapName = "";
                }
            }
        }

        private static void V47V0_10_1_EventFixes(GameSession session, int version)
        {

            KillStackEvent(session, "basementPart2");
            KillStackEvent(session, "partyBliss");
        }

        /// <summary>
        /// Power becomes the larger of the strength and skill modifications; for example, strength
        /// 2 and skill 5 give power 5. A member lacking either stat is left unchanged.
        /// </summary>
        private static void V48_PowerMerge(GameSession session, int version)
        {
            foreach (var member in session.teamMembers)
            {
                var strength = member.stats.List.GetValueOrDefault("strength");
                var skill = member.stats.List.GetValueOrDefault("skill");
                if (strength != null && skill != null)
                {
                    int newPower = System.Math.Max(strength.modification, skill.modification);
                    var power = member.stats.GetStat("power");
                    power.modification = newPower;
                }
            }
        }
    }
}
