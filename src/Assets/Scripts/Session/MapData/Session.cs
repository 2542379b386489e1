/*
 * Holds one team member's persistent state (combat id, health, stats, skills, ability upgrade
 * bookkeeping, team role, emotions and traits) along with its binary save format. Read consumes
 * fields in the order Write emits them and gates each block on the save version, so older saves
 * load with defaults. Health changes go through ChangeHealth, which lets map heal handlers adjust
 * positive amounts. Emotion changes feed stat rewards, which recompute maxHealth from stats. The
 * class also serves as a conversation engine character, exposing traits and emotions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviVan.Conversations;
using UnityEngine;

namespace NorviVan
{
    public class PlayerCharacter : IIxnenexSerializable, ConversationEngine.ICharacter
    {
        /// <summary>
        /// Selects the unit config in combatData.units and also serves as the character's name.
        /// </summary>
        public string combatID;

        public int health;
        public int maxHealth;
        /// <summary>
        /// Starting abilityUpgradeOrder for new characters; saves from version 9 on overwrite it.
        /// </summary>
        private const int DEFAULT_ABILITY_UPGRADE_ORDER = 1000000000;
        public int totalAbilityUpgrades = 0;

        public enum TeamRole : int
        {
            Idle,
            Party,
            Training,
            MAX = Training
        }

        public TeamRole teamRole;
        public int rolePosition;

        public void Read(System.IO.BinaryReader reader, int saveVer)
        {
            combatID = reader.ReadString();
            health = reader.ReadInt32();
            maxHealth = reader.ReadInt32();

            // Stats start from defaults, so saves before version 6, which lack them, still get a
            // usable stat block.
            stats = BaseStats.MakeDefaultStats();
            if (saveVer >= 6)
                stats.Read(reader, saveVer);

            // Saves before version 53 store no priceIncrease. It is derived as half of SGAIN_TODAY
            // by integer division (e.g. 7 gives 3) and applied to every main stat.
            if (saveVer < 53)
            {
                int mapIncome = stats.GetStatValue("SGAIN_TODAY") / 2;
                foreach (string stat in BaseStats.MAIN_STATS)
                {
                    stats.GetStat(stat).priceIncrease = mapIncome;
                }
            }

            if (saveVer >= 7)
                skills = new System.Collections.Generic.List<string>(reader.ReadSimpleArray<string>(saveVer));

            if (saveVer >= 10)
                removedSkills = new System.Collections.Generic.List<string>(reader.ReadSimpleArray<string>(saveVer, 5120));

            if (saveVer >= 9)
            {
                abilityUpgradeOrder = reader.ReadInt32();
                totalAbilityUpgrades = reader.ReadInt32();
                pendingUpgradableAbilities = new List<string>(reader.ReadSimpleArray<string>(saveVer));
            }

            if (saveVer == 15) // 16 removed it but didn't update the version
                reader.ReadInt32();

            if (saveVer >= 18)
            {
                teamRole = (TeamRole)reader.ReadInt32();
                rolePosition = reader.ReadInt32();
            }

            if (saveVer >= 19)
                emotions.Read(reader, saveVer);

            if (saveVer >= 28)
                characterTraitIDs = new List<string>(reader.ReadSimpleArray<string>(saveVer));
        }

        /// <summary>
        /// Always writes the newest layout. Every field that Read gates by version is emitted
        /// unconditionally and in the same order.
        /// </summary>
        public void Write(System.IO.BinaryWriter writer)
        {
            writer.WriteStringNullAsEmpty(combatID);
            writer.Write(health);
            writer.Write(maxHealth);

            writer.Write(stats);
            writer.WriteSimpleArray(skills.ToArray());
            writer.WriteSimpleArray(removedSkills.ToArray());

            writer.Write(abilityUpgradeOrder);
            writer.Write(totalAbilityUpgrades);
            writer.WriteSimpleArray(pendingUpgradableAbilities.ToArray());

            writer.Write((int)teamRole);
            writer.Write(rolePosition);
            writer.Write(emotions);
            writer.WriteSimpleArray(characterTraitIDs.ToArray());
        }

        public void ChangeHealth(SessionRuntime session, int value, bool isPercentage = false, bool canKill = true)
        {
            // Percentages use integer math on maxHealth, e.g. 15% of 70 is 1050 / 100 = 10. A
            // negative percentage reduces health the same way.
            int normalizedValue = isPercentage ? maxHealth * value / 100 : value;
            // Only heals are sent as MapHealEvent, so handlers can change them through amount;
            // damage is applied unaltered.
            if (normalizedValue > 0)
            {
                MapHealEvent eventData = new MapHealEvent();
                eventData.target = this;
                eventData.amount = normalizedValue;
                session.events.SendEvent(session, eventData);
                normalizedValue = eventData.amount;
            }
            health += normalizedValue;
            // Clamps to [0, maxHealth], or to [1, maxHealth] when canKill is false, so that damage
            // leaves the character at 1.
            health = Math.Clamp(health, canKill ? 0 : 1, maxHealth);
        }

        public void RefreshFromStats()
        {
            // Called after stat changes so maxHealth tracks stats and health never exceeds it.
            // Lowering maxHealth cuts health; raising it does not heal.
            maxHealth = stats.maxHealth;
            health = Math.Min(health, maxHealth);
        }

        public void HandleStatReward(string id, int amount)
        {
            stats.GiveNormalStat(id, amount);
            RefreshFromStats();

            // Any toughness reward, including a negative one, also heals 10, capped at the new
            // maxHealth.
            if (id == "toughness") health = Math.Min(maxHealth, health + 10);
        }




        public BaseStats stats = BaseStats.MakeDefaultStats();
        public List<string> skills = new List<string>();
        public List<string> removedSkills = new List<string>();
        public int abilityUpgradeOrder = DEFAULT_ABILITY_UPGRADE_ORDER;
        public List<string> pendingUpgradableAbilities = new List<string>();
        public List<string> characterTraitIDs = new List<string>();
        public CharacterEmotionGroup emotions = new CharacterEmotionGroup();

        public string name => combatID;

        public List<ConversationEngine.Trait> getTraits()
        {
            List<ConversationEngine.Trait> res = new List<ConversationEngine.Trait>();
            foreach (var traitId in characterTraitIDs)
            {
                res.Add(ConversationEngine.getTraitById(traitId));
            }
            return res;
        }

        public EmotionChangeRecord FeelEmotion(Emotion emotion)
        {
            // A record with Emotion.None skips both the stat rewards and the observer event.
            EmotionChangeRecord record = emotions.AdjustEmotion(emotion, 1);

            if (record.emotion != Emotion.None)
            {
                var ev = new ConversationEngine.EmotionChangeEvent();
                ev.character = this;
                ev.changeRecord = record;
                // Stat rewards follow the actual value delta, so a change that ends at the same
                // value still sends the event but grants no stats.
                int delta = record.newValue - record.oldValue;
                if (delta != 0)
                {
                    switch (record.emotion)
                    {
                        case Emotion.None:
                            break;
                        case Emotion.Anger:
                            HandleStatReward("power", delta);
                            break;
                        case Emotion.Disgust:
                            // Disgust trades agility for armor one for one.
                            HandleStatReward("armor", delta);
                            HandleStatReward("agility", -delta);
                            break;
                        case Emotion.Fear:
                            HandleStatReward("intellect", delta);
                            break;
                        case Emotion.Happiness:
                            HandleStatReward("agility", delta);
                            break;
                        case Emotion.Pride:
                            HandleStatReward("toughness", delta);
                            break;
                        case Emotion.Sadness:
                            HandleStatReward("toughness", delta);

                            break;
                        case Emotion.Shame:
                            HandleStatReward("armor", delta);
                            break;
                        default:
                            throw new NotImplementedException($"Emotion {record.emotion} change not implemented");
                    }
                }
                // The event goes out after stats are updated, so observers see the new values.
                ObserverEngineScene.SendEvent(this, ev);
            }

            return record;
        }

        public Dictionary<Emotion, int> getCurrentEmotions()
        {
            return emotions.getActiveEmotions();
        }

        public bool HasUnspentInspiration()
        {
            return stats.GetStatValue("FREE_INSP") > 0;
        }

        public bool HasSkillNews()
        {
            return pendingUpgradableAbilities.Count > 0;
        }

        public bool HasNewStuff()
        {
            if (HasUnspentInspiration()) return true;
            if (HasSkillNews()) return true;
            return false;
        }

        public int TrainingRequirement()
        {
            // At intellect 4 or below the requirement is 8; it falls by one per point down to a
            // floor of 3 from intellect 9 up. For example, intellect 6 gives 6.
            return Math.Max(12 - Math.Max(4, stats.intellect), 3);
        }


        private int AbilityUpgradeAmount()
        {
            // Counts removed and pending upgrades plus one, so the first upgrade is step 1.
            return removedSkills.Count + pendingUpgradableAbilities.Count + 1;
        }

        public int RandomAbilityUpgradeCost()
        {
            int amount = AbilityUpgradeAmount();

            // Step n costs n(n+1)/2 + 1, e.g. step 3 costs 7.
            return amount * (amount + 1) / 2 + 1;
        }

        public int AbilityUpgradeCost()
        {
            int amount = AbilityUpgradeAmount();

            // Chosen upgrades are priced one triangle step higher than random ones, e.g. step 3
            // costs 4*5/2 + 1 = 11 versus 7.
            return (amount + 1) * (amount + 2) / 2 + 1;
        }

        public List<string> UpgradableAbilities(CombatData combatData, bool includeUnlocks = true, bool excludePending = true)
        {
            List<string> result = new List<string>();
            if (combatData == null) return result;
            var config = combatData.units.ItemById(combatID);

            // While fewer than five skills are known, unlocking takes priority. If any config base
            // skill is neither known nor removed, only those skills are returned.
            if (includeUnlocks && skills.Count < 5 && config.unlockableBaseSkills != null)
            {
                foreach (var id in config.unlockableBaseSkills)
                {
                    if (!skills.Contains(id) && !removedSkills.Contains(id))
                        result.Add(id);
                }
                if (result.Count > 0)
                {
                    return result;
                }
            }

            foreach (var unitSkillId in skills)
            {
                // By default, skills already awaiting an upgrade choice are skipped.
                if (excludePending && pendingUpgradableAbilities.Contains(unitSkillId))
                    continue;

                // A skill qualifies only if its ability exists and has at least one upgrade.
                if (combatData.AbilityById.TryGetValue(unitSkillId, out CombatAbility baseSkill) && baseSkill != null &&
                    baseSkill.upgrades != null && baseSkill.upgrades.Length > 0)
                {
                    result.Add(unitSkillId);
                }
            }

            return result;
        }
    }

    internal class StatChangedMap
    {
        public PlayerCharacter pc;
        public string stat;
    }
}
