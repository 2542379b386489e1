/*
 * Shows one party member's portrait, name, health, armor, stats, emotions and role in the party
 * window, and spends the character's "FREE_INSP" points on stat raises or ability upgrades.
 * SetCharacter stores the character and fills every widget; the click handlers then change that
 * stored character's stats and ask the parent PartyWindow to refresh, which redraws this tab. Stat
 * clicks come through IStatButtonClickHandler, while the two ability buttons call the public
 * upgrade methods. A DOTween sweep over the stat box outlines draws the eye to stats that can be
 * raised.
 */
using System;
using System.Collections.Generic;
using NorviVan.Conversations;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class PartyWindowUnitTab : MonoBehaviour, IStatButtonClickHandler
    {
        public StatBox statBox;
        public Image portrait;
        public TMP_Text nameText;

        public TMP_Text healthText;
        public Image healthBar;
        public TMP_Text armorText;
        public Image armorBackground;

        public TMP_Text freeStatsText;

        public TMP_Text emotionTraitText;
        public Image archetypeIndicator;

        public CharacterUIInfo characterUIInfo;

        /// <summary>
        /// Set only by SetCharacter after its combat config lookup succeeds, and read by every
        /// upgrade handler.
        /// </summary>
        private PlayerCharacter currentCharacter;

        public Button upgradeRandomAbilityButton;
        public Button upgradeAbilityButton;
        public TMP_Text upgradeRandomCostLabel;
        public TMP_Text upgradeAbilityCostLabel;

        public DataItemContainer emotions;

        public LocalizedString inspMessage;
        
        public LocalizedString costMessage;

        public void OnStatUpgradeClicked(StatClickedEvent ev)
        {
            BaseStats stats = currentCharacter.stats;

            UnitStat statPoints = stats.GetStat("FREE_INSP");

            // Both checks must pass, so even a zero-cost stat needs at least one free point.
            if (statPoints.EffectiveValue > 0 && statPoints.EffectiveValue >= ev.info.cost)
            {
                // The point is spent and the stat's priceIncrease counter bumped before the reward
                // is applied.
                statPoints.AddChange(-ev.info.cost, false);
                stats.GetStat(ev.statID).priceIncrease++;
                currentCharacter.HandleStatReward(ev.statID, 1);
            }
            else
            {
                Debug.LogWarning("Trying to increase stat without stat points");
            }

            // Runs whether or not the raise happened, so the list and this tab are redrawn in both
            // cases.
            GetComponentInParent<PartyWindow>().unitList.RefreshItemViews();
            GetComponentInParent<PartyWindow>().RefreshFromCharacter(currentCharacter);
        }

        public void SetCharacter(PlayerCharacter unit)
        {
            CombatData data = SingletonTemplate<GameData>.instance.combatData;
            CombatUnitConfig combatConfig = data.units.ItemById(unit.combatID);
            // With no config the method returns before storing the unit, so the tab keeps showing
            // the previous character.
            if (combatConfig == null)
            {
                return;
            }

            currentCharacter = unit;

            Sprite portraitSprite = SceneSingleton<ResourceManager>.instance.GetBigPortrait(combatConfig, true);
            portrait.sprite = portraitSprite;

            nameText.text = combatConfig.NameWithFallback;

            statBox.SetData(unit.stats, false, true);
            int freePoints = unit.stats.GetStatValue("FREE_INSP");
            freeStatsText.text = inspMessage.GetLocalizedString(freePoints);
            // Only the first display of a character with free points blinks here; OnEnable blinks
            // on its own.
            if (freePoints > 0)
            {
                BlinkStatPointUpgrades();
            }

            healthText.text = $"{unit.health}/{unit.maxHealth}";
            // Float division gives the bar fill, e.g. 30 of 40 health gives 0.75.
            healthBar.fillAmount = unit.health / (float)unit.maxHealth;
            // The shown armor is five times the stat, so armor 3 displays "15".
            armorText.text = (unit.stats.armor * 5).ToString();
            // A transparent color hides the armor badge when armor is zero or below.
            armorBackground.color = unit.stats.armor > 0 ? Color.white : Color.clear;
            emotionTraitText.text = "";

            Dictionary<Emotion, int> emotionAmounts = currentCharacter.getCurrentEmotions();
            emotions.SetData(emotionAmounts);

            CharacterUIInfo.RoleVisuals roleVisuals = characterUIInfo.GetRoleVisuals(combatConfig.role);
            if (roleVisuals != null)
            {
                archetypeIndicator.sprite = roleVisuals.sprite;

                UITextHint hint = archetypeIndicator.GetComponent<UITextHint>();
                hint.tooltipName = LocalizedStringExtensions.TranslatedOreEmpty(roleVisuals.name);
                hint.tooltipDesc = LocalizedStringExtensions.TranslatedOreEmpty(roleVisuals.description);
            }

            int totalPoints = currentCharacter.stats.GetStatValue("FREE_INSP");

            int randomAbilityUpgradeCost = currentCharacter.RandomAbilityUpgradeCost();
            // A button stays clickable only when its cost is at most the free points, e.g. cost 2
            // with 2 points is allowed.
            upgradeRandomAbilityButton.interactable = randomAbilityUpgradeCost <= totalPoints;
            upgradeRandomCostLabel.text = randomAbilityUpgradeCost.ToString();

            int abilityUpgradeCost = currentCharacter.AbilityUpgradeCost();
            upgradeAbilityButton.interactable = abilityUpgradeCost <= totalPoints;
            upgradeAbilityCostLabel.text = abilityUpgradeCost.ToString();

            // Pending upgrades are counted too, since excludePending is false.
            var upgradableAbilities = currentCharacter.UpgradableAbilities(SingletonTemplate<GameData>.instance.combatData, excludePending: false);

            bool abilitiesChangedViaStats = RewardGenerator.CanUnlockAbility(currentCharacter, combatConfig, data);

            // The random option needs free points, more than one upgradable ability, and no
            // ability unlock available through RewardGenerator.
            upgradeRandomAbilityButton.transform.parent.gameObject.SetActive(totalPoints > 0 && upgradableAbilities.Count > 1 && !abilitiesChangedViaStats);
            // The targeted option needs free points and at least one upgradable ability.
            upgradeAbilityButton.transform.parent.gameObject.SetActive(totalPoints > 0 && upgradableAbilities.Count> 0);
        }

        void BlinkStatPointUpgrades()
        {
            // blink for a bit to sensetize player about increasable shit
            DOVirtual.Int(statBox.transform.childCount, -1, 0.6f, 
                    selected =>
                {
                    // Counts only children that have a StatBoxItem, so other children do not shift
                    // the matched index.
                    int i = 0;
                    foreach (Transform entry in statBox.transform)
                    {
                        StatBoxItem item = entry.GetComponent<StatBoxItem>();
                        if (item)
                        { 
                            Image imageOutline = item.animationOutline; 
                            if (imageOutline)
                            {

                                imageOutline.enabled = (i == selected);
                            }
                            i++;
                        }
                    }
                }
            ).SetEase(Ease.Linear);
        }

        /// <summary>
        /// Starts the sweep every time the tab becomes active, whatever the point count.
        /// </summary>
        void OnEnable()
        {
            BlinkStatPointUpgrades();
        }

        public void OnRandomAbilityUpgrade()
        {
            if (currentCharacter == null)
            {
                return;
            }

            int cost = currentCharacter.RandomAbilityUpgradeCost();
            UnitStat inspiration = currentCharacter.stats.GetStat("FREE_INSP");
            // Nothing is spent or changed when the character cannot afford the cost.
            if (inspiration.EffectiveValue < cost)
            {
                return;
            }

            var rng = new UnityRandomGenerator();
            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;
            CombatUnitConfig warrior = combatData.units.ItemById(currentCharacter.combatID);

            GameSession session = SessionRuntime.instance.Session;

            if (warrior == null)
            {
                return;
            }

            var parentWindow = GetComponentInParent<PartyWindow>();

            var upgradableAbilities = new List<CombatAbility>();
            // Collects the character's skills that have upgrades and are not already pending.
            foreach (string skill in currentCharacter.skills)
            {
                CombatAbility ability = combatData.AbilityById.GetValueOrDefault(skill);
                if (ability?.upgrades != null)
                {
                    if (!currentCharacter.pendingUpgradableAbilities.Contains(skill))
                    {
                        upgradableAbilities.Add(ability);
                    }
                }
            }

            CombatAbility selected = rng.RandomElement(upgradableAbilities);

            // If no ability is picked, returns before any points are spent.
            if (selected == null)
            {
                Debug.LogWarning("Ability upgrade upgrade failed late, should not happen");
                return;
            }

            // State changes before the window opens: points are deducted, the ability marked
            // pending, and the post-increment gives this character the current counter, e.g.
            // counter 4 gives order 4 and leaves the session at 5.
            inspiration.AddChange(-cost, false);
            currentCharacter.pendingUpgradableAbilities.Add(selected.id);
            currentCharacter.abilityUpgradeOrder = session.abilityUpgradePriorityCounter++;
            currentCharacter.totalAbilityUpgrades++;
            SceneSingleton<MapUI>.instance.abilityUpgradeWindow.Show(currentCharacter, selected, true, _ =>
            {
                // Runs when the upgrade window calls back, redrawing the party window and
                // refreshing the character's ability codex.
                UpdateInfo();
                SessionRuntime.instance.RefreshAbilityCodex(currentCharacter);
            });
        }

        void UpdateInfo()
        {
            PartyWindow window = GetComponentInParent<PartyWindow>();
            window.unitList.RefreshItemViews();
            window.RefreshFromCharacter(currentCharacter);
        }

        public void OnAbilityUpgrade()
        {
            var parentWindow = GetComponentInParent<PartyWindow>();
            // Spends nothing here and only switches the parent window to its Skills tab.
            parentWindow.tabs.SelectTab((int)PartyWindow.Tab.Skills);
        }
    }
}
