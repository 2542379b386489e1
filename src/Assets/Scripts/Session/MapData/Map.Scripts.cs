/*
 * Script-callable helpers, registered as root functions and mostly tagged "$Map", that let map
 * scripts read and change session state: team stats and health, story flags, resources, trinkets,
 * the last event character and results of the last combat. Each helper reaches game state through
 * the implicit SessionRuntime and its Session, or through an implicitly supplied character. Stat
 * changes are always followed by RefreshFromStats on the same character. The two combat checks
 * read lastCombatInfo and return false when no combat record exists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using static NorviVan.Expression;
using UnityEngine;
using Random = UnityEngine.Random;
using NorviVan.Conversations;

namespace NorviVan
{
    internal static class MapScriptsExtra
    {
        [ScriptRootFunction("$Map")]
        public static void ChangeStatAll([ImplicitArg] SessionRuntime sessionRuntime, string statId, int amount)
        {
            // Only active team members are changed; inactive members keep their stats.
            foreach (PlayerCharacter member in sessionRuntime.Session.teamMembers)
            {
                // Each stat change is followed immediately by a refresh so that the member's
                // derived values reflect the new stat.
                member.stats.GiveNormalStat(statId, amount);
                member.RefreshFromStats();
            }
        }

        [ScriptRootFunction("$Map")]
        public static void ChangeCharStat([ImplicitArg] SessionRuntime sessionRuntime, PlayerCharacter member, string statId, int amount)
        {
            var session = sessionRuntime.Session;

            member.stats.GiveNormalStat(statId, amount);
            member.RefreshFromStats();
        }


        [ScriptRootFunction("$Map")]
        public static long F([ImplicitArg] SessionRuntime sessionRuntime, string flag)
        {
            // A flag that was never set yields the default value, so scripts can test flags
            // without defining them first.
            return sessionRuntime.Session.storyFlags.GetValueOrDefault(flag);
        }

        [ScriptRootFunction("$Map")]
        public static bool CanRecruit([ImplicitArg]SessionRuntime sessionRuntime, string combatId)
        {
            var session = sessionRuntime.Session;
            // A character counts as already recruited if its combatID appears in either the active
            // or the inactive team list; only a combatID found in neither returns true.
            if (session.teamMembers.Exists((member) => member.combatID == combatId)) return false;
            if (session.inactiveTeamMembers.Exists((member) => member.combatID == combatId)) return false;
            return true;
        }

        /// <summary>
        /// Unlike the other helpers here, this one is registered without the "$Map" argument.
        /// </summary>
        [ScriptRootFunction]
        public static void AddHealthPC([ImplicitArg] SessionRuntime sessionRuntime, PlayerCharacter playerCharacter, int change)
        {
            var session = sessionRuntime.Session;
            if (playerCharacter == null) return;

            // Unlike AddPartyHealth, this passes two fixed extra arguments to ChangeHealth instead
            // of a percent flag.
            playerCharacter.ChangeHealth(sessionRuntime, change, false, true);
        }

        [ScriptRootFunction("$Map")]
        public static void AddPartyHealth([ImplicitArg] SessionRuntime sessionRuntime, int change, bool percent = false)
        {
            foreach (PlayerCharacter pc in sessionRuntime.Session.ActivePartyMembers)
            {
                // The same change and percent flag are applied to each active party member in
                // turn.
                pc.ChangeHealth(sessionRuntime, change, percent);
            }
        }

        [ScriptRootFunction("$Map")]
        public static void SetCurrentArtifactCounter([ImplicitArg] SessionRuntime sessionRuntime,
            [ImplicitArg] StatusEffect statusEffect, int amount)
        {
            sessionRuntime.SetGlobalArtifactAmount(statusEffect.config, amount);
        }

        [ScriptRootFunction("$Map")]
        public static CombatUnitConfig TeamMemberConfig([ImplicitArg] SessionRuntime sessionRuntime, PlayerCharacter pc)
        {
            // The unit config is looked up by the character's combatID in the combat data.
            return sessionRuntime.combatData.units.ItemById(pc.combatID);
        }

        [ScriptRootFunction("$Map")]
        public static bool HaveTrait([ImplicitArg] PlayerCharacter pc, string trait)
        {
            if (pc == null) return false;
            return pc.characterTraitIDs.Contains(trait);
        }

        [ScriptRootFunction("$Map")]
        public static long Resource([ImplicitArg] SessionRuntime sessionRuntime, string type)
        {
            return sessionRuntime.Session.resources.GetResourceValue(type);
        }

        [ScriptRootFunction("$Map")]
        public static bool HaveTrinket([ImplicitArg] SessionRuntime sessionRuntime, string id)
        {
            // Matches on exact id against the session's artifacts list.
            return sessionRuntime.Session.artifacts.Find(x => x.id == id) != null;
        }

        [ScriptRootFunction("$Map")]
        public static PlayerCharacter LastCharacter([ImplicitArg] SessionRuntime sessionRuntime)
        {
            var session = sessionRuntime.Session;
            return session.GetCharacterByCombatId(session.eventContext.lastCharacter);
        }
        
        [ScriptRootFunction("$Map")]
        public static PlayerCharacter LastCharacterAll([ImplicitArg] SessionRuntime sessionRuntime)
        {
            var session = sessionRuntime.Session;
            var id = session.eventContext.lastCharacter;
            var character = session.GetCharacterByCombatId(id);
            // Active characters are tried first; the inactive list is searched only as a fallback,
            // and null results if neither list holds the id.
            if (character != null) return character;
            character = session.inactiveTeamMembers.Find(x => x.combatID == id);
            return character;
        }

        [ScriptRootFunction("$Map")]
        public static bool RumFlawless([ImplicitArg] SessionRuntime sessionRuntime)
        {
            var stats = sessionRuntime?.Session?.lastCombatInfo;
            if (stats == null) return false;
            // A single participant whose lowest health dipped below its starting health makes the
            // fight count as not flawless; with no participants the result is true.
            foreach (var (id, data) in stats.participants)
            {
                if (data.lowestHealth < data.initialHealth) return false;
            }
            return true;
        }

        [ScriptRootFunction("$Map")]
        public static bool RumLowHealth([ImplicitArg] SessionRuntime sessionRuntime, [ImplicitArg] PlayerCharacter pc)
        {
            var stats = sessionRuntime?.Session?.lastCombatInfo;
            if (stats == null) return false;
            var stat = stats.participants.GetValueOrDefault(pc.combatID);
            if (stat == null) return false;
            // Both conditions must hold: the character ended the fight with less health than it
            // started with, and current health is under a fifth of max. For example, with
            // maxHealth 50 the threshold is 10, so health 9 qualifies and health 10 does not.
            if (stat.finalHealth < stat.initialHealth && pc.health < pc.maxHealth / 5) return true;
            return false;
        }

    }
}
