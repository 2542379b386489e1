/*
 * Builds the skills tab list from a character's skills, sharing one preview combat runner across
 * all entries, and handles upgrade requests from clicks or submit. An upgrade already paid for
 * opens the upgrade window directly. Otherwise the FREE_INSP stat must cover AbilityUpgradeCost,
 * the player confirms, the points are spent, the ability is marked pending and the window opens.
 * When the window closes the party's unit list views refresh. On enable it selects an upgradable
 * entry if there is one, else any filled one.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class PartyWindowAbilityTab : MonoBehaviour, IAbilityUpgradeClickHandler, ISubmitHandler
    {
        /// <summary>
        /// Created lazily by SetupPreviewCombat and reused for every character shown afterwards.
        /// </summary>
        CombatRunner combat;

        /// <summary>
        /// Set by SetCharacter and read by TryAbilityUpgrade; stays on the previous unit when the
        /// new one has no combat config.
        /// </summary>
        PlayerCharacter pc;

        public DataItemContainer abilityList;

        public LocalizedString upgradeConfirm;
        
        void SetupPreviewCombat()
        {
            if (combat != null)
            {
                return;
            }

            CombatData data = SingletonTemplate<GameData>.instance.combatData;

            combat = CombatRunner.MakeInfoRunner(data);
        }

        /// <summary>
        /// Without a combat config the method returns early, so the list keeps the previous
        /// character's entries.
        /// </summary>
        public void SetCharacter(PlayerCharacter unit)
        {
            CombatData data = SingletonTemplate<GameData>.instance.combatData;
            CombatUnitConfig config = data.units.ItemById(unit.combatID);
            if (config == null)
            {
                Debug.Log("no combat config");
                return;
            }

            pc = unit;

            var abilities = new List<AbilityDescriptionUIData>();
            SetupPreviewCombat();

            foreach (string abId in unit.skills)
            {
                AbilityDescriptionUIData d = new AbilityDescriptionUIData();
                // Skill IDs with no matching CombatAbility are dropped rather than shown as empty
                // entries.
                if (data.AbilityById.GetValueOrDefault(abId) is CombatAbility ca)
                {
                    d.ability = ca;
                    d.pc = unit;
                    d.combat = combat;
                    d.upgradable = unit.pendingUpgradableAbilities.Contains(ca.ID);
                    abilities.Add(d);
                }
            }

            abilityList.SetData(abilities);
        }

        void OnUpgradeFinished(bool upgraded)
        {
            GetComponentInParent<PartyWindow>().unitList.RefreshItemViews();
        }

        public void OnAbilityUpgradeClicked(AbilityUIEvent ev)
        {
            TryAbilityUpgrade(ev.ability);
        }

        void TryAbilityUpgrade(CombatAbility ability)
        {
            if (ability == null)
            {
                return;
            }

            // Abilities without any upgrade options ignore the request.
            if (ability.upgrades == null || ability.upgrades.Length == 0)
            {
                return;
            }

            // Already paid for: reopen the upgrade window without charging again.
            if (pc.pendingUpgradableAbilities.Contains(ability.id))
            {
                SceneSingleton<MapUI>.instance.abilityUpgradeWindow.Show(pc, ability, true, OnUpgradeFinished);
                return;
            }

            UnitStat inspiration = pc.stats.GetStat("FREE_INSP");

            var cost = pc.AbilityUpgradeCost();
            // Too little inspiration returns without feedback; e.g. cost 3 with 2 points does
            // nothing.
            if (inspiration.EffectiveValue < cost)
            {
                return;
            }

            ConfirmWindow confirm = SceneSingleton<MapUI>.instance.partyWindow.confirmWindow;
            confirm.cancelWithBack = true;
            confirm.Question(upgradeConfirm.GetLocalizedString(cost), accepted =>
            {
                if (accepted)
                {
                    // Spending and marking pending happen only on accept, so cancelling leaves
                    // inspiration untouched.
                    inspiration.AddChange(-cost, false);
                    pc.pendingUpgradableAbilities.Add(ability.id);
                    SceneSingleton<MapUI>.instance.abilityUpgradeWindow.Show(pc, ability, true, OnUpgradeFinished);
                }
            });
        }

        public void OnSubmit(BaseEventData eventData)
        {
            var selected = (AbilityDescriptionUIData) abilityList.SelectedData;
            if (selected == null)
            {
                return;
            }
            
            TryAbilityUpgrade(selected.ability);
        }

        void OnEnable()
        {
            SelectInterestingAbility();
        }

        void SelectInterestingAbility()
        {
            GameObject first = null;
            GameObject upgradeaeble = null;
            foreach (Transform child in abilityList.transform)
            {
                IDataItemDisplay display = child.GetComponent<IDataItemDisplay>();
                var data = (AbilityDescriptionUIData) display.GetData();
                // skip empty ability slots
                if (data == null)
                {
                    continue;
                }

                // Keeps the last upgradable and the last filled entry seen, so later children win.
                if (data.pc.pendingUpgradableAbilities.Contains(data.ability.id))
                {
                    upgradeaeble = child.gameObject;
                }

                first = child.gameObject;
            }

            // Uses Unity's object truth test, which is false for null.
            GameObject best = upgradeaeble ? upgradeaeble : first;
            if (best)
            {
                EventSystem.current.SetSelectedGameObject(best);
                // The scroller refresh is queued through Util.RunNext instead of running right
                // after the selection change.
                Util.RunNext(this, () =>
                {
                    abilityList.GetComponent<SelectedItemScroller>().Refresh(false);
                });
            }
        }
    }
}
