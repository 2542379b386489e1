/*
 * Represents a map event that adds a team member: either a fixed personID or one picked by
 * ChooseTeamMember. The picker gathers playable, recruitable units and counts the roles already in
 * the team. It then picks a preferred role: a missing tank first, then a missing damage dealer
 * while the team has fewer than four members, and otherwise a role weighted toward those the team
 * has least. It draws at random among units of that role. The journal record names the unit whose
 * id is in tmpPersonID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace NorviVan
{
    [Serializable]
    public class GetTeamMember : MapEventData
    {
        [XmlAttribute]
        public string personID = null;

        /// <summary>
        /// Excluded from XML. When logEntry is empty, it must hold a known unit id for GetLogEntry
        /// to name the new teammate; otherwise GetLogEntry returns null.
        /// </summary>
        [XmlIgnore]
        internal string tmpPersonID;

        [DefaultValue(false)]
        public bool custom;

        public override StoryJournal.JournalLogRecord GetLogEntry(GameSession session, GameData data)
        {
            if (string.IsNullOrEmpty(logEntry))
            {
                if (!string.IsNullOrEmpty(tmpPersonID))
                {
                    var combatUnit = data.combatData.units.ItemById(tmpPersonID);
                    if (combatUnit != null)
                    {
                        var unitName = combatUnit.NameWithFallback ?? tmpPersonID;
                        return new StoryJournal.JournalLogRecord(LocalizedMessage.GetEntry("journal/met_basic")?.GetLocalizedString(unitName) ?? ("Met " + unitName), StoryJournal.JournalEntryType.NewTeammate, StoryJournal.JournalEventTag.Danger);
                    }
                }
                return null;
            }

            return new StoryJournal.JournalLogRecord(logEntry, StoryJournal.JournalEntryType.NewTeammate, StoryJournal.JournalEventTag.Danger);
        }

        public override bool RepeatOnResume => true;

        public string ChooseTeamMember(GameSession session)
        {
            // A fixed personID skips role balancing and the recruit checks entirely.
            if (!String.IsNullOrEmpty(personID))
            {
                return personID;
            }

            var combatData = SingletonTemplate<GameData>.instance.combatData;
            var possibleUnits = new List<CombatUnitConfig>();
            // Five slots, indexed by the Archetype value of each candidate's role.
            int[] combatRoleCount = new int[5];
            foreach (var unit in combatData.units.items)
            {
                if (unit.playable && MapScriptsExtra.CanRecruit(SessionRuntime.instance, unit.id))
                {
                    possibleUnits.Add(unit);
                    combatRoleCount[(int)unit.role] += 1;
                }
            }
            int[] teamRoleCount = new int[5];
            // Highest count of any single role in the team; it is the base for the weights below.
            int maxArchetypeCount = 0;
            foreach (PlayerCharacter pc in session.teamMembers)
            {
                CombatUnitConfig unit = combatData.units.ItemById(pc.combatID);
                if (unit != null)
                {
                    teamRoleCount[(int)unit.role] += 1;
                    maxArchetypeCount = Math.Max(maxArchetypeCount, teamRoleCount[(int)unit.role]);
                }
            }

            Archetype? preferredRole = null;

            bool MissingRole(Archetype role) => teamRoleCount[(int)role] == 0;
            // The damage-dealer branch does not require a recruitable damage dealer; if there is
            // none, the cut below keeps every candidate.
            if (MissingRole(Archetype.Tank) && combatRoleCount[(int) Archetype.Tank] > 0)
            {
                preferredRole = Archetype.Tank;
            }
            else if (session.teamMembers.Count < 4 && MissingRole(Archetype.DamageDealer))
            {
                preferredRole = Archetype.DamageDealer;
            }
            else
            {
                int[] archetypeWeights = new int[5];
                for (int i = 0; i < teamRoleCount.Length; ++i)
                {
                    // Weight is 1 plus the gap to the most common role. If the top role appears
                    // twice, roles held twice, once and not at all weigh 1, 2 and 3. Roles with no
                    // recruitable unit get 0.
                    archetypeWeights[i] = 1 + maxArchetypeCount - teamRoleCount[i];
                    if (combatRoleCount[i] <= 0)
                    {
                        archetypeWeights[i] = 0;
                    }
                }
                preferredRole= (Archetype)Util.GetRandomWeightedIndex(archetypeWeights);
            }

            // The negated comparison sorts units of the preferred role before all others.
            possibleUnits.Sort((a, b) =>
            {
                return -(a.role == preferredRole).CompareTo(b.role == preferredRole);
            });

            // The preferred-role units now lead the list, and there are exactly that many of them,
            // so cutting at this count keeps only them. With zero such units the whole list stays.
            int cutIndex = combatRoleCount[(int) preferredRole];
            if (cutIndex > 0)
            {
                possibleUnits.RemoveRange(cutIndex, possibleUnits.Count - cutIndex);
            }

            // The ?. turns a null element into a null id.
            return Util.RandomElement(possibleUnits)?.id;
        }
    }
}
