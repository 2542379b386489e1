/*
 * Lets the player replace one ability with one of its listed upgrades. An upgrade button wraps its
 * ability in an AbilityUIEvent and sends it up the hierarchy to any IAbilityUpgradeClickHandler.
 * Show fills the base ability view and the upgrade list, sharing one lazily built info combat
 * runner for previews. It then lays out arrows joining the base ability to each upgrade. On
 * submit, ApplySelection rewrites the character's skill list, records the removed ability, sends
 * AbilityUpgradeFinished and reports true to the onClose callback; a permitted cancel reports
 * false.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class AbilityUIEvent : BaseEventData
    {
        public CombatAbility ability;

        public AbilityUIEvent(CombatAbility data, EventSystem eventSystem = null) : base(eventSystem)
        {
            ability = data;
        }
    }

    public interface IAbilityUpgradeClickHandler : IEventSystemHandler
    {
        void OnAbilityUpgradeClicked(AbilityUIEvent ev);

        /// <summary>
        /// Adapter in the shape ExecuteEvents expects; it casts eventData, so only AbilityUIEvent
        /// instances may be sent through it.
        /// </summary>
        public static void SendEvent(IAbilityUpgradeClickHandler handler, BaseEventData eventData)
        {
            handler.OnAbilityUpgradeClicked((AbilityUIEvent)eventData);
        }
    }

    public class AbilityUpgradeButton : MonoBehaviour
    {
        public void NotifyUpgradeRequest()
        {

            // The ability comes from the AbilityDescriptionUI on the same object; ExecuteHierarchy
            // walks from this object up through its parents to the first one with a handler.
            AbilityUIEvent ev = new AbilityUIEvent(GetComponent<AbilityDescriptionUI>().GetItem().ability);
            ExecuteEvents.ExecuteHierarchy<IAbilityUpgradeClickHandler>(gameObject, ev, IAbilityUpgradeClickHandler.SendEvent);
        }
    }
    public class AbilityUpgradeWindow : MonoBehaviour, ISubmitHandler, ICancelHandler, IMenuEventHandler
    {
        public AbilityDescriptionUI baseAbilityUI;
        public DataItemContainer upgradeChoices;
        public Button closeButton;

        public Image highlightH;
        public Image highlightV;
        public RectTransform verticalArrow;
        public RectTransform arrowPrefab1;
        public RectTransform arrowPrefab2;
        public RectTransform arrowContainer;
        public RectTransform scrollContent;
        public RectTransform fixedContainer;

        /// <summary>
        /// Built once by SetupPreviewCombat and reused by every later Show.
        /// </summary>
        private CombatRunner combat;
        /// <summary>
        /// Set by ApplySelection and cleared by Show, so a second submit before the next Show
        /// changes nothing.
        /// </summary>
        private bool done = false;
        private bool allowClose;

        void SetupPreviewCombat()
        {
            if (combat != null)
            {
                return;
            }
            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;
            combat = CombatRunner.MakeInfoRunner(combatData);
        }
        private CombatAbility baseAbility;
        private Action<bool> onClose;
        private List<AbilityDescriptionUIData> skills;
        /// <summary>
        /// If the character's combat unit id is unknown, this returns before opening the menu and
        /// without calling onClose, although onClose and allowClose have already been replaced.
        /// </summary>
        public void Show(PlayerCharacter pc, CombatAbility baseAbility, bool allowClose = true, Action<bool> onClose = null)
        {
            this.onClose = onClose;
            this.allowClose = allowClose;
            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;
            if (combatData.units.ItemById(pc.combatID) == null)
            {
                return;
            }


            if (closeButton != null)
            {
                closeButton.gameObject.SetActive(allowClose);
            }
            this.baseAbility = baseAbility;

            skills = new List<AbilityDescriptionUIData>();


            SetupPreviewCombat();

            AbilityDescriptionUIData baseAbilityUID = new AbilityDescriptionUIData();
            baseAbilityUID.pc = pc;
            baseAbilityUID.ability = baseAbility;
            baseAbilityUID.combat = combat;
            baseAbilityUI.SetData(baseAbilityUID);

            // Upgrade ids missing from AbilityById are skipped, so skills can be shorter than
            // baseAbility.upgrades, and the arrows follow skills.
            foreach (string abilityName in baseAbility.upgrades)
            {
                AbilityDescriptionUIData dat = new AbilityDescriptionUIData();
                CombatAbility chosenAbility = combatData.AbilityById.GetValueOrDefault(abilityName);
                if (chosenAbility != null)
                {
                    dat.ability = chosenAbility;
                    dat.pc = pc;
                    dat.combat = combat;
                    skills.Add(dat);
                }
            }

            upgradeChoices.SetData(skills);
            // The layout is rebuilt first so the row positions RefreshArrows reads are current.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            RefreshArrows();
            done = false;
            GetComponent<SimpleMenu>().Open();
        }

        private void OnEnable()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
            RefreshArrows();
        }

        [ContextMenu("Refresh arrows")]
        public void RefreshArrows()
        {
            // Keeps one arrow per upgrade: arrows are created from arrowPrefab1 as needed and
            // extras are hidden, never destroyed. Each arrow sits at its row's vertical centre,
            // and upgradeChoices children must follow the order of skills.
            int n = skills?.Count ?? 0;
            while (arrowContainer.childCount < n)
            {
                Instantiate<RectTransform>(arrowPrefab1, Vector3.zero, Quaternion.identity, arrowContainer);
            }
            for (int i = 0; i < arrowContainer.childCount; i++)
            {
                arrowContainer.GetChild(i).gameObject.SetActive(i < n);
            }
            int min, max, curr;
            // The span starts at minus half the container height. Example: container 200 tall
            // gives -100; rows at y -40 and -120, each 40 tall, have centres -20 and -100, so min
            // is -100, max is -20 and total is 80.
            min = max = -Mathf.RoundToInt(arrowContainer.rect.height / 2f);
            for (int i = 0; i < n; i++)
            {
                var item = upgradeChoices.transform.GetChild(i) as RectTransform;
                curr = Mathf.RoundToInt(item.anchoredPosition.y + item.rect.height / 2f);
                min = Math.Min(curr, min);
                max = Math.Max(curr, max);
                (arrowContainer.GetChild(i) as RectTransform).anchoredPosition = new Vector2(0f, curr);
            }
            int total = max - min;

            // The vertical line is padded by 2 at each end; in the example above it is 84 tall
            // with its top at -18.
            verticalArrow.sizeDelta = verticalArrow.sizeDelta.ChangeY(total + 4);
            verticalArrow.anchoredPosition = verticalArrow.anchoredPosition.ChangeY(max + 2);

            UpdateArrowHiglight();

        }

        /// <summary>
        /// Finds the selected row's position in skills with IndexOf on its data; -1 means nothing
        /// in the list is selected, and both highlight images are then hidden.
        /// </summary>
        private void UpdateArrowHiglight()
        {
            var child = upgradeChoices.GetComponent<SelectedChildTracker>().CurrentSelectedChild;
            var item = child?.GetComponent<IDataItemDisplay>();
            int idx = -1;
            if (item != null)
            {
                if (skills?.Count > 0)
                {
                    idx = skills.IndexOf((AbilityDescriptionUIData)item.GetData());
                }
            }

            int min, max, curr;
            // The start point is minus half the fixed container's height, shifted by the scroll
            // content offset, so the vertical highlight runs from there to the selected row as the
            // content scrolls.
            min = max = Mathf.RoundToInt(-fixedContainer.rect.height / 2f - scrollContent.anchoredPosition.y);

            highlightH.enabled = highlightV.enabled = idx >= 0;

            int n;

            n = skills?.Count ?? 0;
            for (int i = 0; i < n; i++)
            {
                var rtitem = upgradeChoices.transform.GetChild(i) as RectTransform;
                curr = Mathf.RoundToInt(rtitem.anchoredPosition.y + rtitem.rect.height / 2f);
                var arrow = arrowContainer.GetChild(i).GetChild(0).GetComponent<Image>();
                if (i == idx)
                {
                    min = Math.Min(curr, min);
                    max = Math.Max(curr, max);
                    arrow.enabled = false;
                }
                else
                {
                    arrow.enabled = true;
                }
                // After the loop, only the selected row's arrow image is enabled.
                arrow.enabled = i == idx;

            }

            var rt = highlightV.rectTransform;
            // One unit of padding at each end: height max - min + 2, with the top at max + 1.
            rt.sizeDelta = rt.sizeDelta.ChangeY(max - min + 2);
            rt.anchoredPosition = rt.anchoredPosition.ChangeY(max + 1);
        }

        public void OnSelectionChanged()
        {
            UpdateArrowHiglight();
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            if (ev.type == MenuEvent.Type.Opened)
            {
                // The refresh after opening is deferred through Util.RunNext rather than done
                // immediately.
                Util.RunNext(this, RefreshArrows);
            }
        }

        /// <summary>
        /// Does nothing if already applied or if no upgrade is selected.
        /// </summary>
        public void ApplySelection()
        {
            if (done)
            {
                return;
            }
            var opt = (AbilityDescriptionUIData)upgradeChoices.SelectedData;
            if (opt == null)
            {
                return;
            }
            done = true;
            PlayerCharacter pc = opt.pc;

            if (pc.skills == null)
            {
                pc.skills = new List<string>();
            }
            bool nullHack = false;
            // Every occurrence of the base id is swapped for the upgrade id; nullHack records
            // whether any was found, and if none was, the upgrade is appended.
            for (int i = 0; i < pc.skills.Count; ++i)
            {
                if (pc.skills[i] == baseAbility.id)
                {
                    pc.skills[i] = opt.ability.id;
                    nullHack = true;
                }
            }
            if (!nullHack)
            {
                pc.skills.Add(opt.ability.id);
            }
            // The base id goes into removedSkills whether or not it was found in skills.
            pc.removedSkills.Add(baseAbility.id);

            // The pending entry is removed before the event is sent, so AbilityUpgradeFinished
            // handlers already see the upgrade as done.
            pc.pendingUpgradableAbilities.Remove(baseAbility.id);
            ObserverEngineScene.SendEvent(pc, new AbilityUpgradeFinished() { pc = pc });

            SessionRuntime.instance.RefreshAbilityCodex(pc);
            GetComponent<SimpleMenu>().Close();

            onClose?.Invoke(true);
        }
        public struct AbilityUpgradeFinished
        {
            public PlayerCharacter pc;
        }

        public void OnSubmit(BaseEventData eventData)
        {
            ApplySelection();
        }

        /// <summary>
        /// When allowClose is false, cancel is ignored and the player must pick an upgrade.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
            if (allowClose)
            {
                GetComponent<SimpleMenu>().Close();
                onClose?.Invoke(false);
            }
        }
    }
}
