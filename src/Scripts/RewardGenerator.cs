/*
 * Builds lists of rewards, either by spending a score budget on randomly chosen entries of a
 * RewardGroup or by finalizing a list it is given. GenerateRewardsRandomScore creates one
 * RewardProcessingContext, repeatedly filters the group through CanGetReward against the points
 * left, rolls each pick's probability and passes winners to FinalizeReward. FinalizeReward settles
 * open choices such as the artifact, the team member or the memorabilia group, and it may merge
 * into or add to the result list itself. The context carries the result list, the spent rolls, the
 * unique groups already taken and the stat amounts given, so each later check sees earlier picks.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using Memorabilia = NorviVan.Memorabilia.Memorabilia;
using MemorabiliaGroup = NorviVan.Memorabilia.MemorabiliaGroup;
using static NorviVan.MapRenderer;

namespace NorviVan
{
    public static class RewardGenerator
    {
        private static readonly int[] RARITY_WEIGHTS = new int[]{10, 2, 1};
        /// <summary>
        /// Probabilities are percentages; a reward at this value skips the roll and is given
        /// whenever it is picked.
        /// </summary>
        public const int MAX_PROBABILITY = 100;

        /// <summary>
        /// A reward with a score below 1, a certain probability and no maxAmount throws here,
        /// because apart from a unique group nothing in the selection loop stops it being picked
        /// again. Example: score 0, probability 100, maxAmount 0 throws, while the same reward with
        /// maxAmount 3 returns 0.
        /// </summary>
        public static int GetRewardScore(Reward reward)
        {
            int score = reward.score;
            if(score < 1 && reward.probability == MAX_PROBABILITY && reward.maxAmount == 0)
                throw new System.Exception("Reward score not set");


            return score;
        }

        /// <summary>
        /// Half the time the target is any team member; otherwise it is a random one among those
        /// tied for the lowest TOTAL_INSP. The target's combatID becomes the reward name. When
        /// scale is set, the amount is multiplied by TRAINING + 1, so amount 2 with TRAINING 3
        /// becomes 8. The final amount is then added to that character's total in statsGiven. When
        /// the lowest-stat branch finds no team members, output is left unchanged.
        /// </summary>
        static void ChooseStatIncreaseTarget(GameSession session, Dictionary<string, int> statsGiven, Reward output, bool scale=true)
        {
            IRandomGenerator random = new UnityRandomGenerator();
            PlayerCharacter targetPc = null;
            if(random.ChancePercent(50))
            {
                targetPc = random.RandomElement(session.teamMembers);
            }
            else
            {
                if(session.teamMembers.Count == 0)
                    return;

                int lowestTotalInsp = session.teamMembers.Min(x => x.stats.GetStatValue("TOTAL_INSP"));
                List<PlayerCharacter> possible = session.teamMembers
                    .FindAll(x => x.stats.GetStatValue("TOTAL_INSP") == lowestTotalInsp);
                targetPc = random.RandomElement(possible);
            }

            if(targetPc == null)
                return;

            output.name = targetPc.combatID;
            if(scale)
                output.amount *= (targetPc.stats.GetStatValue("TRAINING") + 1);
            statsGiven.TryAdd(targetPc.combatID, 0);
            statsGiven[targetPc.combatID] += output.amount;
        }

        /// <summary>
        /// Per-call state shared by the selection loop, CanGetReward and FinalizeReward. result is
        /// the same list the caller returns, so candidate checks see the rewards already chosen.
        /// </summary>
        internal class RewardProcessingContext
        {
            public GameSession session;
            public SaveSlot saveSlot;
            public List<Reward> result;
            /// <summary>
            /// Rewards with probability below MAX_PROBABILITY and score 0 whose single roll has
            /// been spent; CanGetReward skips them afterwards.
            /// </summary>
            public List<Reward> attemptedProbabilityRollRewards;
            public List<string> addedUniqueRewardGroups;
            public LoadedMapData mapData;
            public IRandomGenerator random;

            /// <summary>
            /// Maps combatID to the total stat amount handed out in this call, filled by
            /// ChooseStatIncreaseTarget.
            /// </summary>
            public Dictionary<string, int> statsGiven = new Dictionary<string, int>();

            public RewardProcessingContext(
                SaveSlot saveSlot, LoadedMapData mapData,
                List<Reward> result)
            {
                this.result = result;
                this.saveSlot = saveSlot;
                this.session = saveSlot.session;
                this.mapData = mapData;
                this.random = new UnityRandomGenerator();

                attemptedProbabilityRollRewards = new List<Reward>();
                addedUniqueRewardGroups = new List<string>();
            }
        }

        /// <summary>
        /// Appends to result each artifact that fits selectedReward. If the reward has a name, only
        /// that artifact fits; otherwise any randomLoot artifact fits if it is not locked or is
        /// unlocked in the save slot. Artifacts the session already owns, or that the result list
        /// already grants, are skipped so the same artifact is not granted twice.
        /// </summary>
        internal static void GetArtifactCandidates(List<CombatData.Artifact> result, Reward selectedReward, CombatData combatData, RewardProcessingContext context)
        {
            var artifacts = combatData.artifacts;
            
            foreach(var artifact in artifacts.items)
            {
                if(!string.IsNullOrEmpty(selectedReward.name))
                {
                    if(artifact.id != selectedReward.name) continue;
                }
                else
                {
                    if(!artifact.randomLoot 
                        || (artifact.locked && !context.saveSlot.trinketUnlocks.Contains(artifact.id))
                    ) continue;
                }

                if(context.session.artifacts.Exists(x => x.id == artifact.id)) continue;



                if(context != null && context.result.Exists(x => x.resource == "artifact" && x.name == artifact.id)) continue;

                // A negative rangeLow or rangeHigh leaves that side of the rarity range open; with
                // rangeLow 1 and rangeHigh 2, only rarities 1 and 2 pass.
                if(selectedReward.rangeLow >= 0 && selectedReward.rangeLow > artifact.rarity) continue;
                if(selectedReward.rangeHigh >= 0 && selectedReward.rangeHigh < artifact.rarity) continue;



                result.Add(artifact);
            }
        }

        /// <summary>
        /// Returns null when nothing fits; otherwise it narrows the candidates to one rarity and
        /// returns a copy of the reward named after a random artifact of that rarity.
        /// </summary>
        internal static Reward FinalizeArtifact(Reward selectedReward, RewardProcessingContext context, CombatData combatData)
        {
            List<CombatData.Artifact> candidates = new();
            GetArtifactCandidates(candidates, selectedReward, combatData, context);
            float trinketPoints = context.session?.trinketPoints ?? 0;

            if(candidates.Count == 0) {
                return null;
            }


            // Counts candidates per rarity index; rarities outside the TRINKET_SCORES range are
            // not counted, so the RemoveAll below drops them.
            int[] trinketsByRarity = new int[CampaignRules.TRINKET_SCORES.Length];
            foreach(var candidate in candidates)
            {
                if(candidate.rarity >= 0 && candidate.rarity < trinketsByRarity.Length)
                {
                    trinketsByRarity[candidate.rarity]++;
                }
            }

            // A value from NormalFloat with the session's trinketPoints (0 without a session) and
            // 1.4 picks the rarity. Among rarities that have candidates, the one whose
            // TRINKET_SCORES entry is nearest that value wins, and on a tie the lower index stays.
            // Example: if the scores were 0, 3 and 6 and the value 4.2, the distances 4.2, 1.2 and
            // 1.8 would choose rarity 1.
            float randomValue = context.random.NormalFloat(trinketPoints, 1.4f);
            int bestRarity = -1;
            float bestDistance = 0;
            for(int i = 0; i < trinketsByRarity.Length; i++)
            {
                if(trinketsByRarity[i] > 0)
                {
                    float cost = Mathf.Abs(CampaignRules.TRINKET_SCORES[i] - randomValue);
                    if(bestRarity < 0 || cost < bestDistance)
                    {
                        bestRarity = i;
                        bestDistance = cost;
                    }
                }
            }

            candidates.RemoveAll(x => x.rarity != bestRarity);


            

            // Pick one of the artifacts at random
            int pos = context.random.Range(0, candidates.Count - 1);
            // The copy carries the chosen id, so the reward passed in stays as it was.
            var rewardFinal = selectedReward.Copy();
            rewardFinal.name = candidates[pos].ID;
            return rewardFinal;
        }

        /// <summary>
        /// Turns a picked reward into its final form, or returns null when it was merged, expanded
        /// or cannot be given; callers add any non-null result to existingRewards. With merge set,
        /// fuel and food fold into an existing entry of the same resource, and random-member stat
        /// rewards fold into an existing entry for the same character.
        /// </summary>
        static Reward FinalizeReward(List<Reward> existingRewards, Reward selectedReward, RewardProcessingContext context, CombatData combatData, bool merge=false)
        {
            if(merge)
            {
                if(selectedReward.resource == "fuel" || selectedReward.resource == "food")
                {
                    Reward existing = existingRewards.Find(x => x.resource == selectedReward.resource);
                    if(existing != null)
                    {
                        existing.amount += selectedReward.amount;
                        return null;
                    }
                    else
                    {
                        // The first fuel or food entry is a copy, so later merges add to that copy
                        // rather than to the group's own Reward.
                        selectedReward = selectedReward.Copy();
                    }
                }
            }

            // statIncrease amounts are multiplied by the target's TRAINING + 1, while
            // inspirationNoScale amounts are not.
            if(selectedReward.resource == "statIncrease" || selectedReward.resource == "inspirationNoScale")
            {
                bool scale = selectedReward.resource == "statIncrease";
                if(selectedReward.target == Reward.RewardTarget.RandomTeamMember)
                {
                    selectedReward = selectedReward.Copy();
                    ChooseStatIncreaseTarget(context.session, context.statsGiven, selectedReward, scale);

                    Reward existing = existingRewards.Find(x => x.resource == selectedReward.resource
                        && x.name == selectedReward.name);
                    if(existing != null && merge)
                    {
                        existing.amount += selectedReward.amount;
                        return null;
                    }
                }
                else
                {
                    // Explode this out into multiple rewards
                    List<PlayerCharacter> targets = GameSessionActions.GetPlayerCharacterGroup(
                        context.session, selectedReward, Reward.RewardTarget.RandomTeamMember, true);

                    // Each character in the group gets its own copy, aimed at it through
                    // CharacterId and added straight to existingRewards, which is why null is
                    // returned afterwards.
                    if(targets != null)
                    {
                        foreach(PlayerCharacter pc in targets)
                        {
                            Reward addedReward = selectedReward.Copy();
                            addedReward.targetId = pc.combatID;
                            addedReward.name = pc.combatID;
                            addedReward.target = Reward.RewardTarget.CharacterId;
                            if(scale)
                            {
                                addedReward.amount *= (pc.stats.GetStatValue("TRAINING") + 1);
                            }
                            existingRewards.Add(addedReward);
                        }
                    }

                    return null;
                }

            }
            else if(selectedReward.resource == "fixedStatIncrease")
            {
                // An unnamed fixedStatIncrease gets one of BaseStats.MAIN_STATS chosen at random.
                if(string.IsNullOrEmpty(selectedReward.name))
                {
                    selectedReward = selectedReward.Copy();
                    selectedReward.name = Util.RandomElement(BaseStats.MAIN_STATS, "");
                }
            }
            else if(selectedReward.resource == "artifact")
            {
                return FinalizeArtifact(selectedReward, context, combatData);
            }
            else if(selectedReward.resource == "artifactChoice")
            {
                // artifactChoice is returned unchanged, but only while at least one artifact could
                // still be offered.
                List<CombatData.Artifact> found = new();
                GetArtifactCandidates(found, selectedReward, combatData, context);
                if(found.Count == 0)
                    return null;
            }
            else if(selectedReward.resource == "memorabiliaUnlock")
            {
                selectedReward = selectedReward.Copy();
                // A null group is taken to mean no memorabilia group is left to unlock, and the
                // reward is dropped.
                MemorabiliaGroup memorabilia = GetMemorabiliaCandidates(context.saveSlot, context.mapData)
                    .RandomElement();
                if(memorabilia == null)
                    return null;
                selectedReward.name = memorabilia.ID;
            }

            return selectedReward;
        }

        /// <summary>
        /// Filter applied to each group entry on every loop pass. The reward must cost no more than
        /// the points left and must not be a spent score-0 roll or repeat a unique group already
        /// added. Ability and memorabilia rewards need someone or something left to unlock, and no
        /// reward may push its resource past maxAmount.
        /// </summary>
        static bool CanGetReward(Reward r, RewardProcessingContext context, int remainingScore)
        {
            if(GetRewardScore(r) > remainingScore)
                return false;

            if(r.probability < MAX_PROBABILITY && context.attemptedProbabilityRollRewards.Contains(r))
            {
                return false;
            }
            if(!string.IsNullOrEmpty(r.uniqueGroup) && context.addedUniqueRewardGroups.Contains(r.uniqueGroup))
            {
                return false;
            }

            if(r.resource == "abilityUnlock"
                && GetAbilityUpgradeCandidates(context.session.teamMembers, true).Count == 0)
                return false;

            if(r.resource == "memorabiliaUnlock"
                && GetMemorabiliaCandidates(context.saveSlot, context.mapData).Count == 0)
                return false;

            // maxAmount limits the summed amounts of all result entries with the same resource,
            // not the number of entries; with maxAmount 5 and two fuel entries of 3, fuel is no
            // longer offered.
            if(r.maxAmount > 0)
            {
                int existingCount = 0;
                foreach(var resultR in context.result)
                {
                    if(resultR.resource == r.resource) existingCount += resultR.amount;
                }

                if(existingCount >= r.maxAmount)
                    return false;
            }
            return true;
        }


        /// <summary>
        /// First finalizes extraRewards with merging, then spends score on the group until no entry
        /// passes CanGetReward; a null group returns only the extra rewards.
        /// </summary>
        public static List<Reward> GenerateRewardsRandomScore(
            RewardGroup possibleRewards, int score, GameSession session, 
            SaveSlot slot,
            LoadedMapData mapData, CombatData combatData,
            List<Reward> extraRewards = null)
        {
            int pointsLeft = score;
            List<Reward> result = new List<Reward>();
            RewardProcessingContext context = new RewardProcessingContext(slot, mapData, result);

            if(extraRewards != null)
            {
                foreach(Reward r in extraRewards)
                {
                    Reward final = FinalizeReward(result, r, context, combatData, true);
                    if(final != null)
                    {
                        result.Add(final);
                    }
                }
            }

            List<Reward> validRewards = new List<Reward>();


            UnityRandomGenerator random = new UnityRandomGenerator();
            while(true)
            {
                validRewards.Clear();
                if(possibleRewards == null)
                    break;

                foreach(Reward r in possibleRewards.rewards)
                {
                    if(CanGetReward(r, context, pointsLeft))
                        validRewards.Add(r);
                }
                

                if(validRewards.Count == 0)
                    break;

                var selectedReward = validRewards.RandomElement();
                if(selectedReward == null)
                    break;

                // Roll for probability
                bool addToResult = true;
                // A failed roll still costs the reward's score, and a score-0 reward is retired
                // after one roll whether it wins or not. Example: with 10 points and a score-4
                // reward at 50%, a failed roll leaves 6 points, and a won roll also leaves 6 and
                // grants the reward.
                if(selectedReward.probability < MAX_PROBABILITY)
                {
                    if(!random.ChancePercent(selectedReward.probability))
                        addToResult = false;

                    if(selectedReward.score == 0)
                    {
                        // Consume this one
                        context.attemptedProbabilityRollRewards.Add(selectedReward);
                    }
                    else if(!addToResult)
                        pointsLeft -= GetRewardScore(selectedReward);

                }
                

                if(addToResult)
                {
                    // Points are spent before finalizing, so a reward that FinalizeReward merges,
                    // expands or drops still uses up its score.
                    pointsLeft -= GetRewardScore(selectedReward);
                    selectedReward = FinalizeReward(result, selectedReward, context, combatData, true);
                    if(selectedReward != null)
                    {
                        // Only rewards that reach the result mark their unique group, so a dropped
                        // one leaves the group open.
                        if(!string.IsNullOrEmpty(selectedReward.uniqueGroup))
                        {
                            // Add this unique group to our current solution
                            context.addedUniqueRewardGroups.Add(selectedReward.uniqueGroup);
                        }
                        result.Add(selectedReward);
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Rolls each reward's probability once and independently, keeping the winners as they are,
        /// with no score budget or finalizing.
        /// </summary>
        public static List<Reward> RollMapRewardProbabilities(Reward[] initialRewards)
        {
            List<Reward> result = new List<Reward>();
            if(initialRewards == null)
                return result;

            IRandomGenerator random = new UnityRandomGenerator();
            

            foreach(Reward r in initialRewards)
            {
                if(random.ChancePercent(r.probability))
                {
                    result.Add(r);
                }
            }
            return result;
        }

        /// <summary>
        /// Finalizes each given reward in order without merging. Fuel and food therefore stay as
        /// separate entries, but group-targeted stat rewards are still expanded per character and
        /// rewards that cannot be given are dropped.
        /// </summary>
        public static List<Reward> FinalizeRewardList(
            List<Reward> rewards, GameSession session, SaveSlot saveSlot, LoadedMapData mapData, CombatData combatData)
        {
            List<Reward> result = new List<Reward>();

            if(rewards == null)
            {
                return result;
            }
            
            RewardProcessingContext context = new RewardProcessingContext(saveSlot, mapData, result);

            foreach(Reward r in rewards)
            {
                Reward final = FinalizeReward(result, r, context, combatData);
                if(final != null)
                {
                    result.Add(final);
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the memorabilia groups the map allows that also exist in its content, and that the
        /// save slot has either never recorded or has not yet recorded a state for every member of.
        /// </summary>
        public static List<MemorabiliaGroup> GetMemorabiliaCandidates(SaveSlot slot, LoadedMapData mapData)
        {
            List<MemorabiliaGroup> candidates = new();
            foreach(string possibleNewMemorabilia in mapData.baseMapData.encounterableMemorabiliaList ?? new string[0])
            {
                var group = mapData.content.memorabilia.FirstOrDefault(x => string.Equals(x.id, possibleNewMemorabilia));
                if(group == null) continue;
                if(!slot.memorabiliaFound.ContainsKey(possibleNewMemorabilia)
                    || !group.memorabilia.All(x => slot.GetMemoribiliaState(possibleNewMemorabilia, x.id) != null))
                {
                    candidates.Add(group);
                }
            }
            return candidates;
        }

        /// <summary>
        /// Gathers team members who can unlock an ability (unlockOnly), or who can unlock or
        /// upgrade one, then keeps only those within one upgrade of the least upgraded. Example:
        /// with totals 3, 4 and 5 the minimum is 3, and the member at 5 is removed.
        /// </summary>
        public static List<PlayerCharacter> GetAbilityUpgradeCandidates(List<PlayerCharacter> teamMembers, bool unlockOnly = false)
        {
            List<PlayerCharacter> candidates = new();

            int minUpgrades = 10000000;
            foreach(var pc in teamMembers)
            {
                if(unlockOnly)
                {
                    if(CanUnlockAbilities(pc))
                    {
                        candidates.Add(pc);
                        minUpgrades = Mathf.Min(minUpgrades, pc.totalAbilityUpgrades);
                    }
                }
                else if(CanUpgradeAbilities(pc))
                {
                    candidates.Add(pc);
                    minUpgrades = Mathf.Min(minUpgrades, pc.totalAbilityUpgrades);
                }
            }

            candidates.RemoveAll(x => x.totalAbilityUpgrades >= minUpgrades + 2);

            if(candidates.Find(x => !IsUnlockCandidate(x)) != null)
                candidates.RemoveAll(x => IsUnlockCandidate(x));

            return candidates;
        }

        static bool CanUnlockAbilities(PlayerCharacter pc)
        {
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            CombatUnitConfig config = combatData.units.ItemById(pc.combatID);
            if(CanUnlockAbility(pc, config, combatData)) return true;
            
            return false;
        }

        public static bool CanUpgradeAbilities(PlayerCharacter pc)
        {
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            CombatUnitConfig config = combatData.units.ItemById(pc.combatID);
            if(CanUnlockAbility(pc, config, combatData)) return true;

            // Besides unlocking, any held skill whose ability has upgrades and is not already
            // pending upgrade makes the character eligible.
            foreach(var skill in pc.skills)
            {
                var upgrades = combatData.AbilityById.GetValueOrDefault(skill)?.upgrades;
                if(!pc.pendingUpgradableAbilities.Contains(skill)
                    && upgrades != null && upgrades.Length > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the character has fewer than five skills and its unit config lists a base
        /// skill it neither has nor has had removed.
        /// </summary>
        public static bool CanUnlockAbility(PlayerCharacter pc, CombatUnitConfig combatConfig, CombatData combatData)
        {
            if(combatConfig == null) return false;
            if(pc.skills.Count >= 5) return false;
            if(combatConfig.unlockableBaseSkills != null)
            {
                foreach(var name in combatConfig.unlockableBaseSkills)
                {
                    if(!pc.skills.Contains(name) && !pc.removedSkills.Contains(name))
                        return true;
                }
            }
            return false;
        }

        internal static bool IsUnlockCandidate(PlayerCharacter pc)
        {
            return true;
        }
    }
}
