/*
 * Extension methods on GameSession that resync member stats from unit configs, resolve reward
 * targets to one character or to a group, and advance the day. For targets that name a single
 * character, GetPlayerCharacterGroup falls back to GetPlayerCharacter. Both methods therefore
 * share one mapping from Reward.RewardTarget values to session members.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace NorviVan
{
    internal static class GameSessionActions
    {
        /// <summary>
        /// Members with no unit config under their combatID are skipped. For the rest, base stats
        /// are copied first so that RefreshFromStats picks up the new maxHealth and caps health to
        /// it.
        /// </summary>
        public static void RefreshPlayerStats(this GameSession session)
        {
            var gameData = SingletonTemplate<GameData>.instance;
            foreach (var member in session.teamMembers)
            {
                var memberConfig = gameData.combatData.units.ItemById(member.combatID);
                if (memberConfig != null)
                {
                    member.stats.SyncBaseStatsFrom(memberConfig.stats);
                    member.RefreshFromStats();
                }
            }
        }


        public static PlayerCharacter GetPlayerCharacter(this GameSession session, Reward reward)
        {
            return session.GetPlayerCharacter(reward.target, reward.targetId);
        }
        public static PlayerCharacter GetPlayerCharacter(this GameSession session, Reward.RewardTarget rewardTarget, string targetId = null, bool groupAsRandom = false)
        {
            switch (rewardTarget)
            {
                case Reward.RewardTarget.EventLastCharacter:
                    return session.GetCharacterByCombatId(session.eventContext.lastCharacter);
                case Reward.RewardTarget.CharacterId:
                    return session.GetCharacterByCombatId(targetId);
                // Group targets have no single character, so they fall through to null; asking for
                // groupAsRandom throws instead.
                case Reward.RewardTarget.Party:
                case Reward.RewardTarget.Team:
                    if (groupAsRandom) throw new NotImplementedException();
                    break;
                case Reward.RewardTarget.RandomPartyMember:
                    // Draws from the active party, whereas RandomTeamMember draws from
                    // teamMembers.
                    return session.ActivePartyMembers.RandomElement();
                case Reward.RewardTarget.RandomTeamMember:
                    return session.teamMembers.RandomElement();
                default:
                    break;
            }

            return null;
        }

        public static List<PlayerCharacter> GetPlayerCharacterGroup(this GameSession session, Reward reward, Reward.RewardTarget defaultMeaning, bool singleAsList = true)
        {
            // A null reward yields the enum's zero value and a null targetId.
            return session.GetPlayerCharacterGroup(reward?.target ?? default, defaultMeaning, reward?.targetId, singleAsList);
        }
        public static List<PlayerCharacter> GetPlayerCharacterGroup(this GameSession session, Reward.RewardTarget target, Reward.RewardTarget defaultMeaning, string targetId = null, bool singleAsList = true)
        {
            if (target == Reward.RewardTarget.Default)
            {
                target = defaultMeaning;
            }
            // Party and Team return session.ActivePartyMembers and session.teamMembers directly.
            // Other targets go through GetPlayerCharacter and yield a new list of zero or one
            // entry, which is always empty when singleAsList is false.
            switch (target)
            {
                case Reward.RewardTarget.Party:
                    return session.ActivePartyMembers;
                case Reward.RewardTarget.Team:
                    return session.teamMembers;
                default:
                    if (singleAsList)
                    {
                        PlayerCharacter pc = session.GetPlayerCharacter(target, targetId);
                        if (pc != null) return new List<PlayerCharacter>() { pc };
                    }
                    return new List<PlayerCharacter>();
            }
        }


        public static void StartDay(this GameSession session)
        {
            // Advances the clock before notifying the story journal of daybreak.
            session.time.StartNextDay();
            session.storyJournal.Daybreak();
        }
    }
}
