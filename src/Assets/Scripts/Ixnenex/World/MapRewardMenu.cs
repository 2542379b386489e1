/*
 * Builds and runs the reward screen for a map event: Show turns each Reward into a pooled choice
 * button with a localized label, and ChoiceDone applies the picked reward through ProcessReward.
 * ProcessReward routes each resource type to its own grant method, then deducts the reward's cost.
 * activeRewards, rewardButtons and the ChoiceButton indices stay aligned by position, and
 * RefreshButtonState uses that alignment to enable or disable buttons from affordability and
 * rewardMode. In All mode the close button stays disabled until no reward button is interactable.
 * ProcessRewards applies a list silently, with no buttons, using the same grant path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

using NorviVan.UI;
using NorviVan.Memorabilia;


namespace NorviVan
{
    public class MapRewardMenu : MonoBehaviour
    {
        public RectTransform choiceButtonContainer;
        public GameObject rewardButtonPrefab;

        MapEventData selectedEvent;
        List<Reward> activeRewards;
        List<Button> rewardButtons;
        private float choiceSpace;

        private Button closeBtn;
        private Util.VoidCallback closeCallback;
        /// <summary>
        /// Kept from Show so memorabilia names can be looked up while labelling buttons and when
        /// the reward is granted later.
        /// </summary>
        private LoadedMapData currentMapData = null;

        public AudioClip rewardCollected;
        public ArtifactsVisualConfig artifactVisuals;

        public LocalizedString nonSpecificStatUpgradeMessage;
        public LocalizedString nonSpecificStatUpgradeMessageNoChar;
        public LocalizedString fixedStatUpgradeMessage;
        public LocalizedString fixedStatUpgradeMessageNoChar;
        public LocalizedString abilityUnlockMessage;
        public LocalizedString abilityUpgradeMessage;
        public LocalizedString unknownArtifactMessage;
        public LocalizedString memorabiliaMessage;
        public LocalizedString trinketRewardString;
        public LocalizedString genericRewardString;
        public LocalizedString healRewardMessage;
        /// <summary>
        /// Set by Show and read by RefreshButtonState and ChoiceDone to decide how many picks are
        /// allowed and when the menu closes.
        /// </summary>
        ResourceAcquisition.RewardMode rewardMode;

        /// <summary>
        /// Joins the formatted output of every cost entry with ", " and wraps the result in the
        /// choiceCost style, so costs A and B give "&lt;style=choiceCost&gt;A, B&lt;/style&gt;".
        /// Returns null both when cost is null and when it is an empty list.
        /// </summary>
        private string FormatCost(Reward reward, GameSession session)
        {
            if(reward.cost == null) { return null;  }

            var tokens = new StringBuilder();

            bool first = true;

            foreach(var cost in reward.cost)
            {
                if(!first) { tokens.Append(", "); }
                tokens.Append(cost.GetFormattedOutput(session));
                first = false;
            }

            if(tokens.Length > 0)
            {
                tokens.Insert(0, "<style=choiceCost>");
                tokens.Append("</style>");
                return tokens.ToString();
            }

            return null;
        }

        /// <summary>
        /// Shows the menu for a set of rewards. Buttons are created in reward order; artifactPoints
        /// rewards get no button and are granted at once. A close button is added after the rewards
        /// in every mode except Single.
        /// </summary>
        public void Show(string shortDescription, string longDescription, List<Reward> rewards, ResourceManager resources, LoadedMapData mapData, Util.VoidCallback onFinish, MapEventData commonEventProperties = null, ResourceAcquisition.RewardMode rewardMode = ResourceAcquisition.RewardMode.All)
        {
            this.rewardMode = rewardMode;
            ChoiceEventDisplay disp = GetComponent<ChoiceEventDisplay>();
            disp.header.text = shortDescription?.Trim();
            disp.body.text = longDescription?.Trim();
            this.closeCallback = onFinish;

            // Clears buttons left from an earlier Show, because the container is reused each time
            // the menu opens.
            Util.ReturnAllChildren(choiceButtonContainer);

            // A copy, so nulling and removing entries below never changes the caller's list.
            activeRewards = new List<Reward>(rewards);
            closeBtn = null;

            rewardButtons = new List<Button>();

            var session = Profile.GetSession();
            var combat = GameData.instance.combatData;

            this.currentMapData = mapData;

            if (activeRewards != null)
            {
                // Counts only the buttons actually created. Because artifactPoints entries are
                // skipped here and later removed from activeRewards, index n in ChoiceDone points
                // at the nth surviving reward and the nth entry of rewardButtons.
                int choiceIndex = 0;
                for (int i = 0; i < activeRewards.Count; i++)
                {
                    Reward reward = activeRewards[i];

                    var choiceGo = IxnenexPoolManager.Create(rewardButtonPrefab, Vector3.zero, Quaternion.identity, choiceButtonContainer);
                    choiceGo.transform.localScale = Vector3.one;
                    choiceGo.GetComponent<RewardButton>().SetData(reward);

                    // Find text to display
                    string message = "";
                    switch (reward.resource)
                    {
                        case "statIncrease":
                        case "inspirationNoScale":
                            // The label without a character name is the fallback. It is replaced
                            // only when reward.name resolves to a session character whose combatID
                            // also maps to a combat unit.
                            message = this.nonSpecificStatUpgradeMessageNoChar.GetLocalizedString(reward.amount);

                            if (!string.IsNullOrEmpty(reward.name))
                            {
                                var member = session.GetCharacterByCombatId(reward.name);
                                var comUnit = combat.units.ItemById(member?.combatID);
                                if (comUnit != null)
                                {
                                    message = this.nonSpecificStatUpgradeMessage.GetLocalizedString(comUnit.NameWithFallback, reward.amount);
                                }
                            }
                            break;
                        case "fixedStatIncrease":
                            // The stat id is mapped to its short display-name entry. If there is
                            // none, the raw id is passed to the message instead.
                            var statLocId = BaseStats.NAMES.SHORT_DISPLAY_NAMES.GetValueOrDefault(reward.name);
                            var statLocalized = reward.name;

                            if (!string.IsNullOrEmpty(statLocId))
                            {
                                statLocalized = statLocId;
                            }

                            message = fixedStatUpgradeMessageNoChar.GetLocalizedString(statLocalized);

                            // For character-targeted rewards the label names the receiver: the
                            // last character from the event context, or the unit given by
                            // targetId. If the unit is not found, a null name is passed to the
                            // message.
                            if (reward.target == Reward.RewardTarget.EventLastCharacter)
                            {
                                var member = combat.units.ItemById(session.eventContext.lastCharacter);

                                message = fixedStatUpgradeMessage.GetLocalizedString(member?.NameWithFallback, statLocalized);
                            }
                            if (reward.target == Reward.RewardTarget.CharacterId)
                            {
                                var member = combat.units.ItemById(reward.targetId);

                                message = fixedStatUpgradeMessage.GetLocalizedString(member?.NameWithFallback, statLocalized);
                            }
                            break;
                        case "artifact":
                            {
                                // The artifact's display name comes from the status effect that
                                // shares its id. If either lookup fails, the generic
                                // unknown-artifact text is used.
                                var art = combat.artifacts.ItemById(reward.name);
                                var artNameV = combat.StatusEffectById.GetValueOrDefault(art?.id);
                                if(artNameV != null)
                                {
                                    message = trinketRewardString.GetLocalizedString(artNameV.Name);
                                }
                                else
                                {
                                    message = unknownArtifactMessage.GetLocalizedString();
                                }

                                if (art != null)
                                {
                                    var visuals = artifactVisuals.GetVisuals(art);
                                    message += visuals.extraLabel;
                                }
                                
                                break;
                            }
                        case "artifactChoice":
                            {
                                message = unknownArtifactMessage.GetLocalizedString();

                                // The rarity can be shown only when the range covers a single
                                // tier, for example rangeLow 2 and rangeHigh 2. The label is then
                                // suffixed with the rarity text, coloured with that tier's colour.
                                if (reward.rangeLow == reward.rangeHigh)
                                {
                                    var visuals = artifactVisuals.GetVisuals(reward.rangeLow);
                                    if (visuals.rarityBig != null && !visuals.rarityBig.IsEmpty)
                                    {
                                        var color = visuals.color;
                                        message += " (<material=\"TextWithBackground\"><color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + visuals.rarityBig.GetLocalizedString() + "</color></material>)";
                                    }
                                }

                                break;
                            }
                        case "heal":
                            message = healRewardMessage.GetLocalizedString(reward.amount);
                            break;
                        case "abilityUnlock":
                            message = abilityUnlockMessage.GetLocalizedString();
                            break;
                        case "memorabiliaUnlock":
                            // The name is read from the current map's content. If no entry is
                            // found, "???" is shown so the button still has a label.
                            var joke = currentMapData.content.GetMemorabilia(reward.name);
                            if(joke != null)
                            {
                                message = memorabiliaMessage.GetLocalizedString(joke.name);
                            }
                            else
                            {
                                message = memorabiliaMessage.GetLocalizedString("???");
                            }
                            
                            break;
                        case "artifactPoints":
                            // The button is detached and pooled again because this reward is
                            // applied immediately and never appears as a choice. The null left in
                            // activeRewards is removed after the loop, so the list stays aligned
                            // with rewardButtons.
                            choiceGo.transform.SetParent(null);
                            IxnenexPoolManager.Return(choiceGo);
                            ProcessReward(reward, silent: true);
                            activeRewards[i] = null;
                            continue;
                        case "abilityUpgrade":
                            // The unlock text is shown whenever this candidate query returns
                            // anyone. Otherwise the label says upgrade.
                            if (RewardGenerator.GetAbilityUpgradeCandidates(session.teamMembers, true).Count > 0)
                            {
                                message = abilityUnlockMessage.GetLocalizedString();
                            }
                            else
                            {
                                message = abilityUpgradeMessage.GetLocalizedString();
                            }
                            break;
                        default:
                            message = genericRewardString.GetLocalizedString(REWARD_NAMES.GetLocalizedResourceName(reward.resource), reward.amount);
                            break;
                    }

                    var result = FormatCost(reward, session);
                    if (!string.IsNullOrEmpty(result))
                    {
                        // The cost, when there is one, is placed before the reward text on the
                        // same label.
                        message = result + " " + message;
                    }

                    var but = choiceGo.GetComponent<ChoiceButton>();
                    but.Init(message, choiceIndex, ChoiceDone);
                    var button = choiceGo.GetComponent<Button>();

                    button.interactable = true;
                    rewardButtons.Add(button);

                    choiceIndex += 1;
                }

                // A background of "-" hides the illustration, an empty or missing one picks an
                // image from the reward types, and any other value is used as the sprite key. The
                // count passed includes rewards that got no button.
                if(commonEventProperties?.background == "-")
                {
                    disp.HideIlustrationSection();
                }
                else
                {
                    if(string.IsNullOrEmpty(commonEventProperties?.background))
                    {
                        ShowDefaultRewardIlustration(rewards);
                    }
                    else
                    {
                        disp.SetBackground(commonEventProperties.background, SceneSingleton<ResourceManager>.instance, rewards.Count + 1);
                    }
                }
            }

            // add close event button if appropriate
            activeRewards.RemoveAll(x => x == null);
            

            // In Single mode no close button exists and closeBtn stays null. This is fine because
            // RefreshButtonState touches closeBtn only in All mode.
            if (rewardMode != ResourceAcquisition.RewardMode.Single)
            {
                var choiceGo = IxnenexPoolManager.Create(rewardButtonPrefab, Vector3.zero, Quaternion.identity, choiceButtonContainer);
                choiceGo.transform.localScale = Vector3.one;
                // Index -1 never matches a reward slot, and the click goes to CloseEvent rather
                // than ChoiceDone.
                choiceGo.GetComponent<ChoiceButton>().Init("Close", -1, CloseEvent);
                closeBtn = choiceGo.GetComponent<Button>();

                closeBtn.interactable = true;
            }

            // make any unselectable choices inactive
            RefreshButtonState(initial: true);
            GetComponent<SimpleMenu>().Open();
        }

        /// <summary>
        /// Picks a fallback illustration from the reward list. The &amp;&amp; binds before ||, so
        /// artifacts alone, or food together with fuel, give the random image. Fuel alone gives
        /// fuel, food alone gives food, and anything else, including an empty list, gives meds.
        /// </summary>
        private void ShowDefaultRewardIlustration(List<Reward> rewards)
        {
            var disp = GetComponent<ChoiceEventDisplay>();

            bool hasFood = false;
            bool hasFuel = false;
            bool hasArtifacts = false;

            foreach (var r in rewards)
            {
                switch (r.resource)
                {
                    case "food": hasFood = true; break;
                    case "fuel": hasFuel = true; break;
                    case "artifact": hasArtifacts = true; break;
                    case "artifactChoice": hasArtifacts = true; break;
                }
            }

            string backgroundKey =
                "Assets/Sprites/MapEvents/random_ext";

            if (hasArtifacts || hasFood && hasFuel)
            {
                backgroundKey = "Assets/Sprites/MapEvents/random_ext";
            }
            else if (hasFuel)
            {
                backgroundKey = "Assets/Sprites/MapEvents/fuel_ext";
            }
            else if (hasFood)
            {
                backgroundKey = "Assets/Sprites/MapEvents/food_ext";
            }
            else
            {
                backgroundKey = "Assets/Sprites/MapEvents/meds_ext";
            }

            disp.SetBackground(backgroundKey, SceneSingleton<ResourceManager>.instance, rewards.Count + 1);
        }

        /// <summary>
        /// Adds reward.amount to the FREE_INSP stat of the character whose combat id is stored in
        /// reward.name. If that id does not resolve to a PlayerCharacter, a warning is logged and
        /// nothing is granted.
        /// </summary>
        void GiveStatChoiceForPreffered(Reward reward, bool silent)
        {
            var receiver = Profile.GetSession().GetCharacterByCombatId(reward.name) as PlayerCharacter;
            if (receiver == null)
            {
                Debug.LogWarning("Missing character for stat point reward");
                return;
            }

            receiver.stats.GetStat("FREE_INSP").AddChange(reward.amount);
        }

        /// <summary>
        /// Grants a fixed stat. Unknown stat ids are rejected first. Rewards not aimed at the whole
        /// party go straight to the resolved group; party rewards ask the player to choose a
        /// receiver.
        /// </summary>
        void GiveFixedStatChooseCharacter(Reward reward, bool silent)
        {
            var session = Profile.GetSession();

            string statId = reward.name;

            if(!BaseStats.DEFAULT_STATS.List.ContainsKey(statId))
            {
                Debug.LogWarning($"Unknown stat '{statId}'");
                return;
            }

            if (reward.target != Reward.RewardTarget.Party)
            {
                var members = GameSessionActions.GetPlayerCharacterGroup(session, reward, Reward.RewardTarget.Default);
                foreach( var member in members)
                {
                    member?.HandleStatReward(statId, reward.amount);
                }
            }
            else
            {
                // A party-wide fixed stat needs the character choice window, so silent processing
                // drops it with a warning.
                if(silent)
                {
                    Debug.LogWarning($"Can't silently choose stat receiver.");
                    return;
                }

                List<PlayerCharacter> candidates = new List<PlayerCharacter>();

                var members = GameSessionActions.GetPlayerCharacterGroup(session, reward, Reward.RewardTarget.Party);
                foreach (var member in members)
                {
                    var stat = member.stats.GetStat(statId);
                    // Only characters below the stat's maximum are offered. If every party member
                    // is already at max, the reward is dropped.
                    if (stat.EffectiveValue < stat.maxValue)
                    {
                        candidates.Add(member);
                    }
                }

                if(candidates.Count == 0)
                {
                    Debug.Log($"Stat '{statId}' maxed out for everyone");
                    return;
                }

                // The stat is applied later, in the window's callback, not when this method
                // returns.
                SceneSingleton<MapUI>.instance.characterChoiceWindow.Choose(candidates, member =>
                {
                    member.HandleStatReward(statId, reward.amount);
                });
            }
        }

        /// <summary>
        /// Records an ability gain. The character takes the current value of the session's priority
        /// counter, and the counter then moves on, so the most recently rewarded character holds
        /// the highest order. These bookkeeping updates happen even when skillId is null; the
        /// return value tells whether a skill was actually added.
        /// </summary>
        public static bool UnlockNewAbility(PlayerCharacter receiver, string skillId)
        {
            var session = Profile.GetSession();

            receiver.abilityUpgradeOrder = session.abilityUpgradePriorityCounter++;
            receiver.totalAbilityUpgrades++;

            if (skillId != null)
            {
                receiver.skills.Add(skillId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlocks the next memorabilia entry for reward.name in the current save slot and shows
        /// its text unless silent. Nothing is shown when no entry is returned.
        /// </summary>
        public static void GiveMemorabiliaReward(Reward reward, LoadedMapData mapData, bool silent)
        {
            var memodef = SessionRuntime.UnlockNextMemoribilia(Profile.GetSaveSlot(), reward.name, mapData.content);

            if (!silent)
            {
                if (memodef != null)
                {
                    SceneSingleton<MapUI>.instance.memorabiliaWindow.Open(memodef.header, memodef.memoText);
                }
            }
        }

        /// <summary>
        /// Gives a character a new base skill. The receiver comes from the reward's target unless
        /// the target is Party or does not resolve.
        /// </summary>
        public static void GiveAbilityUnlockReward(Reward reward, bool silent)
        {
            var session = Profile.GetSession();

            PlayerCharacter receiver = null;

            if (reward.target != Reward.RewardTarget.Party)
            {
                receiver = GameSessionActions.GetPlayerCharacter(session, reward);
            }

            if (receiver == null)
            {
                // Fallback receiver: the candidate with the lowest abilityUpgradeOrder, meaning
                // the one rewarded longest ago. With orders 3 and 7, the character at 3 is chosen.
                // On equal orders the earlier candidate in the list stays chosen.
                var candidates = RewardGenerator.GetAbilityUpgradeCandidates(session.teamMembers, true);
                if (candidates.Count <= 0)
                {
                    Debug.Log("No one available for skill unlock");
                    return;
                }

                receiver = candidates[0];
                foreach (var cand in candidates)
                {
                    if (cand.abilityUpgradeOrder < receiver.abilityUpgradeOrder)
                    {
                        receiver = cand;
                    }
                }
            }

            if (receiver == null)
            {
                Debug.Log("No one available for skill unlock");
                return;
            }

            var combat = GameData.instance.combatData;
            // Skills are drawn from the combat unit's definition, so a receiver without a unit
            // gets nothing.
            var unit = combat.units.ItemById(receiver.combatID);
            if(unit == null)
            {
                return;
            }

            var random = new UnityRandomGenerator();

            if(RewardGenerator.CanUnlockAbility(receiver, unit, combat))
            {
                // a new one is available

                var options = unit.unlockableBaseSkills
                        .Except(receiver.skills)
                        .Except(receiver.removedSkills)
                        .ToList();
                var chosenOption = random.RandomElement(options);

                bool unlocked = UnlockNewAbility(receiver, chosenOption);
                // The ability codex is refreshed right after the change, before the party window
                // shows the skills tab.
                SessionRuntime.instance.RefreshAbilityCodex(receiver);

                if(unlocked && !silent)
                {
                    SceneSingleton<MapUI>.instance.partyWindow.OpenCharacter(receiver, NorviVan.UI.PartyWindow.Tab.Skills);
                }
            }
            else
            {
                Debug.LogWarning("Ability unlock did not work out");
            }
        }

        /// <summary>
        /// Like GiveAbilityUnlockReward, but when no new skill can be unlocked it queues an upgrade
        /// of a skill the character already knows. The fallback receiver is chosen the same way, by
        /// lowest abilityUpgradeOrder.
        /// </summary>
        public static void GiveAbilityUpgradeReward(Reward reward, bool silent)
        {
            var session = Profile.GetSession();

            PlayerCharacter receiver = null;

            if (reward.target != Reward.RewardTarget.Party)
            {
                receiver = GameSessionActions.GetPlayerCharacter(session, reward);
            }

            if (receiver == null)
            {
                var candidates = RewardGenerator.GetAbilityUpgradeCandidates(session.teamMembers);
                if (candidates.Count <= 0)
                {
                    Debug.Log("No one available for skill upgrade");
                    return;
                }

                receiver = candidates[0];
                foreach (var cand in candidates)
                {
                    if (cand.abilityUpgradeOrder < receiver.abilityUpgradeOrder)
                    {
                        receiver = cand;
                    }
                }
            }

            if (receiver == null)
            {
                Debug.Log("No one available for skill upgrade");
                return;
            }

            var combat = GameData.instance.combatData;
            var unit = combat.units.ItemById(receiver.combatID);
            if (unit == null)
            {
                return;
            }

            var random = new UnityRandomGenerator();

            if(RewardGenerator.CanUnlockAbility(receiver, unit, combat))
            {
                // a new one is available

                var options = unit.unlockableBaseSkills
                        .Except(receiver.skills)
                        .ToList();
                var chosenOption = random.RandomElement(options);

                bool unlocked = UnlockNewAbility(receiver, chosenOption);
                SessionRuntime.instance.RefreshAbilityCodex(receiver);

                if (unlocked && !silent)
                {
                    SceneSingleton<MapUI>.instance.partyWindow.OpenCharacter(receiver, NorviVan.UI.PartyWindow.Tab.Skills);
                }
            }
            else
            {
                // Upgrade candidates are known skills whose ability data has upgrades and that are
                // not already waiting in pendingUpgradableAbilities, so the same ability is never
                // queued twice.
                var candidates = new List<CombatAbility>();

                foreach(var known in receiver.skills)
                {
                    var ability = combat.AbilityById.GetValueOrDefault(known);
                    if(ability?.upgrades != null)
                    {
                        if(!receiver.pendingUpgradableAbilities.Contains(known))
                        {
                            candidates.Add(ability);
                        }
                    }
                }

                var chosenAbility = random.RandomElement(candidates);
                if(chosenAbility == null)
                {
                    Debug.LogWarning("Ability upgrade upgrade failed late, should not happen");
                    return;
                }

                // Mirrors the bookkeeping in UnlockNewAbility so this receiver moves to the back
                // of the fallback order.
                receiver.pendingUpgradableAbilities.Add(chosenAbility.id);
                receiver.abilityUpgradeOrder = session.abilityUpgradePriorityCounter++;
                receiver.totalAbilityUpgrades++;

                if (!silent)
                {
                    SceneSingleton<MapUI>.instance.partyWindow.OpenCharacter(receiver, NorviVan.UI.PartyWindow.Tab.Skills);
                }
            }
        }

        /// <summary>
        /// Applies one reward by resource type. After any handled type, the reward's cost is
        /// charged. Unknown types throw before the cost is charged.
        /// </summary>
        void ProcessReward(Reward reward, bool silent, List<Reward> otherRewards = null)
        {
            switch (reward.resource)
            {
                case "food":
                case "fuel":
                    Profile.GetSession().resources.ChangeResoruceBy(reward.resource, reward.amount);
                    break;
                case "inspirationNoScale":
                case "statIncrease":
                    {
                        GiveStatChoiceForPreffered(reward, silent);
                        break;
                    }
                case "fixedStatIncrease":
                    {
                        GiveFixedStatChooseCharacter(reward, silent);
                        break;
                    }
                case "heal":
                    // Heal applies to every character in the resolved group, which defaults to the
                    // whole party.
                    foreach (var character in GameSessionActions.GetPlayerCharacterGroup(Profile.GetSession(), reward, Reward.RewardTarget.Party))
                    {
                        character.ChangeHealth(SessionRuntime.instance, reward.amount, true, true);
                    }
                    break;
                case "abilityUpgrade":
                    {
                        GiveAbilityUpgradeReward(reward, silent);
                        break;
                    }
                case "abilityUnlock":
                    {
                        GiveAbilityUnlockReward(reward, silent);
                        break;
                    }
                case "artifact":
                    {
                        var session = Profile.GetSession();

                        SessionRuntime.instance.AddArtifact(reward.name);

                        // rangeLow is clamped into the score table before indexing. With a 3-entry
                        // table, rangeLow 5 reads index 2 and -1 reads index 0.
                        float trinketPoints = CampaignRules.TRINKET_SCORES[Math.Clamp(reward.rangeLow, 0, CampaignRules.TRINKET_SCORES.Length-1)];
                        session.trinketPoints += trinketPoints;

                        break;
                    }
                case "artifactChoice":
                    // The artifact choice needs its window, so silent processing grants nothing
                    // for it. Its cost is still charged below. When the window's callback runs,
                    // the buttons are refreshed so affordability reflects the new state.
                    if (!silent)
                    {
                        SceneSingleton<MapUI>.instance.artifactChoiceWindow.Show(reward, otherRewards, () =>
                        {
                            RefreshButtonState(false);
                        });
                    }
                    break;
                case "artifactPoints":
                    // Unlike the other types, this one adds reward.value rather than
                    // reward.amount.
                    Profile.GetSession().trinketPoints += reward.value;
                    break;
                case "memorabiliaUnlock":
                    {
                        GiveMemorabiliaReward(reward, currentMapData, silent);
                        break;
                    }
                default:
                    throw new Exception($"Reward {reward.resource} not implemented");
            }

            WorldMapEventDisplayHandler.ProcessResourceCosts(Profile.GetSession(), reward.cost);
        }

        /// <summary>
        /// True when the artifact generator still has at least one candidate for this reward, given
        /// the rewards on screen.
        /// </summary>
        private bool CanGetMoreArtifacts(Reward reward)
        {
            var output = new List<CombatData.Artifact>();
            var context = new RewardGenerator.RewardProcessingContext(Profile.GetSaveSlot(), null, activeRewards);

            RewardGenerator.GetArtifactCandidates(output, reward, GameData.instance.combatData, context);

            return output.Count > 0;
        }

        /// <summary>
        /// Recomputes which reward buttons can be pressed. The initial pass, and AnyRepeated mode,
        /// set each button from affordability, so buttons can be enabled again. Other modes only
        /// ever disable, so a reward already taken stays off.
        /// </summary>
        private void RefreshButtonState(bool initial)
        {
            var session = Profile.GetSession();

            bool allRewardsTaken = true;

            // Relies on activeRewards and rewardButtons having the same length and order, which
            // Show ensures by removing the artifactPoints entries.
            for (int i = 0; i < activeRewards.Count; i++)
            {
                var button = rewardButtons[i];

                bool canGet = session.resources.CanAffordCost(activeRewards[i].cost);
                // An artifact choice also needs at least one artifact left to offer, besides being
                // affordable.
                if(activeRewards[i].resource == "artifactChoice")
                {
                    canGet = canGet && CanGetMoreArtifacts(activeRewards[i]);
                }

                if (initial || rewardMode == ResourceAcquisition.RewardMode.AnyRepeated)
                {
                    button.interactable = canGet;
                }
                else
                {
                    if (!canGet)
                    {
                        button.interactable = false;
                    }
                }

                // allRewardsTaken stays true only if no reward button is still interactable,
                // whether it was taken or just cannot be afforded.
                if(button.interactable)
                {
                    allRewardsTaken = false;
                }
            }

            // In All mode the player can leave only once nothing is left to take.
            if(rewardMode == ResourceAcquisition.RewardMode.All)
            {
                closeBtn.interactable = allRewardsTaken;
            }
        }

        /// <summary>
        /// Click handler for a reward button: idx is the index Show gave that button. The sound is
        /// skipped for artifacts.
        /// </summary>
        private void ChoiceDone(int idx)
        {
            var reward = activeRewards[idx];

            ProcessReward(reward, false, otherRewards: activeRewards);

            if (reward.resource != "artifact")
            {
                MusicHandler.currentHandler.PlayAudio(rewardCollected);
            }

            // In every mode except AnyRepeated a reward can be taken only once, so its button is
            // switched off before the refresh.
            if(rewardMode != ResourceAcquisition.RewardMode.AnyRepeated)
            {
                rewardButtons[idx].interactable = false;
            }
            RefreshButtonState(false);

            // Single and SingleOrNone end the menu after one pick.
            if (rewardMode == ResourceAcquisition.RewardMode.Single || rewardMode == ResourceAcquisition.RewardMode.SingleOrNone)
            {
                Close();
            }
        }

        /// <summary>
        /// Applies each reward in order with silent set, without showing any button. Party-wide
        /// fixed stats and artifact choices are therefore not granted here.
        /// </summary>
        public void ProcessRewards(List<Reward> rewards)
        {
            foreach(var reward in rewards)
            {
                ProcessReward(reward, true);
            }
        }

        /// <summary>
        /// Adapts Close to the int callback that ChoiceButton.Init expects. The index is ignored.
        /// </summary>
        void CloseEvent(int unused)
        {
            Close();
        }

        /// <summary>
        /// Closes the menu first, then runs the onFinish callback given to Show, if there is one.
        /// </summary>
        public void Close()
        {
            GetComponent<SimpleMenu>().Close();

            if(closeCallback != null)
            {
                closeCallback();
            }
        }
    }
}
