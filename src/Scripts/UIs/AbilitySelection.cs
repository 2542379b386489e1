/*
 * Drives the combat ability bar. Refresh loads the current unit's abilities into fixed buttons and
 * menus, hovering or focusing a button previews that ability, and clicking performs it. Init must
 * run before any hover or click, since those paths call into the stored CombatUIInteractions and
 * its event bus. Previews are announced with AbilityPreview events and ended with
 * AbilityPreviewStop events. previewingAbility records the ability being previewed, so stale leave
 * events and cancel input can tell whether a preview is active. Cancel input that is not used here
 * bubbles to the parent object.
 */
using System.Collections.Generic;
using System.Linq;
using NorviVan.Data;
using NorviVan.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Localization;

namespace NorviVan.UI
{
    public class AbilitySelection : SceneSingleton<AbilitySelection>, ICancelHandler
    {
        public TMP_Text nameField;
        public TMP_Text descriptionField;

        public Button[] abilityButtons;
        public Button moreButton;
        public GameObject allAbilitiesUI;
        public TMP_Dropdown abilitySelection;
        public PopoutMenu otherActionsMenu;

        public DataItemContainer allAbilitiesMenu;
        public DataItemContainer allCharacterAbilityMenu;

        public AbilityListButton summonTeamMemberButton;
        public AbilityListButton tmpWalkVertical;
        public AbilityListButton tmpWalkHorizontal;
        private CombatUIInteractions UIInteractions;

        public AbilityButtonConfig buttonVisualConfig;
        public AbilityButton.BackgroundVariant[] buttonVariants;
        public GameObject[] debugMenus;
        /// <summary>
        /// Abilities shown on the buttons, in the same order; button index i maps to abilities[i].
        /// </summary>
        public List<CombatAbility> abilities =new List<CombatAbility>();
        /// <summary>
        /// Everything the unit has or can unlock, used to fill the character ability menu.
        /// </summary>
        private List<CombatAbility> allCharacterAbilities = new List<CombatAbility>();
        /// <summary>
        /// Ability currently being previewed, or null; it is cleared when a preview stops or an
        /// ability is performed.
        /// </summary>
        private CombatAbility previewingAbility = null;
        public LocalizedString otherActionLabel;
        
        public void Init(CombatUIInteractions uiCore)
        {
            UIInteractions = uiCore;
            // Closes the other-actions menu whenever a turn ends.
            UIInteractions.events.AddListener<TurnEndEvent>((o, ev) =>
            {
                otherActionsMenu.Close();
            });
            this.GetComponent<AbilityDescriptionUI>().SetupFromCombat(uiCore.runner);
        }

        private void OnEnable()
        {
            
        }

        void Start()
        {
            int i = 0;
            foreach (var button in abilityButtons)
            {
                // Add event trigger for mouse hover to description
                var trigger = button.GetComponent<EventTrigger>();

                // Copy of the loop counter for the closures below; capturing i itself would make
                // every button use its final value.
                var i1 = i;
                UnityAction<BaseEventData> enterTrigger = (eventData) => HoverAbility(i1);
                UnityAction<BaseEventData> moveTrigger = (eventData) =>
                {
                    // Ignore non-axis events
                    if (eventData is AxisEventData) HoverAbility(i1);
                };
                // Pointer exit and deselect both end the preview, but only if this button's
                // ability is still the one being previewed.
                UnityAction<BaseEventData> exitTrigger = (eventData) => { HoverLeaveAbility(abilities[i1]); };

                var hoverEntry = new EventTrigger.Entry();
                hoverEntry.eventID = EventTriggerType.PointerEnter;
                hoverEntry.callback.AddListener(enterTrigger);
                trigger.triggers.Add(hoverEntry);
                
                hoverEntry = new EventTrigger.Entry();
                hoverEntry.eventID = EventTriggerType.PointerExit;
                hoverEntry.callback.AddListener(exitTrigger);
                trigger.triggers.Add(hoverEntry);

                hoverEntry = new EventTrigger.Entry();
                hoverEntry.eventID = EventTriggerType.Deselect;
                hoverEntry.callback.AddListener(exitTrigger);
                trigger.triggers.Add(hoverEntry);

                hoverEntry = new EventTrigger.Entry();
                hoverEntry.eventID = EventTriggerType.Move;
                hoverEntry.callback.AddListener(moveTrigger);
                trigger.triggers.Add(hoverEntry);

                // Add OnClick Triggers
                button.onClick.AddListener(() => OnAbilityConfirmed(i1));
                i++;
            }
        }

        private void HoverAbility(int i)
        {
            // Guards against indexes past the current ability list.
            if (i < 0 || i >= abilities.Count) return;
            var ability = abilities[i];

            HoverAbility(ability);
        }

        public void HoverAbility(CombatAbility ability)
        {
            var description = GetComponent<AbilityDescriptionUI>();
            description.SetFromAbility(ability, UIInteractions?.events);
            UIInteractions.HoverUsableAbility(ability);
            // The event carries the description component's tempInvocation, read after
            // SetFromAbility has run for this ability.
            UIInteractions.events.SendEvent<AbilityPreview>(null, new AbilityPreview { previewCall = description.tempInvocation });
            previewingAbility = ability;
        }

        public void HoverLeaveAbility(CombatAbility ability = null)
        {
            // A leave for an ability other than the one being previewed is stale, for example when
            // focus has already moved to another button, and is ignored; passing null always stops
            // the preview.
            if (ability!=null && ability != previewingAbility)
                return;
            
            UIInteractions.HoverUsableAbility(null);
            UIInteractions.events.SendEvent<AbilityPreviewStop>();
            previewingAbility = null;
        }
        
       

        private void OnAbilityConfirmed(int i)
        {
            if (i < 0 || i >= abilities.Count) return;

            // Clearing the preview first means a later leave event for this button finds no
            // matching preview and does nothing.
            UIInteractions.events.SendEvent<AbilityPreviewStop>();
            previewingAbility = null;
            var ability = abilities[i];
            UIInteractions.PerformAbility(ability);
        }

        private uint AbilityNotRandomChoice(CombatAbility ability)
        {
            // Derives a repeatable background variant from the ability's hash code: a hash of 83
            // shifts to 5, and with 3 variants that picks index 2.
            return (uint) ability.GetHashCode()>>4;
        }

        private void ClearAbilityDescriptionText()
        {
            nameField.text = "";
            descriptionField.text = "";
        }
        public void Refresh(CombatUnit unit, CombatData data)
        {
            // Rebuilt from the unit's ability ids; unknown ids are logged and skipped, so later
            // abilities shift up a button.
            abilities.Clear();
            
            this.GetComponent<AbilityDescriptionUI>().SetCurrentUser(unit);
            ClearAbilityDescriptionText();

            foreach (var id in unit.abilities)
            {
                if (!data.AbilityById.TryGetValue(id, out var ab))
                {
                    Debug.LogWarning($"Ability '{id}' not found");
                    continue;
                }

                abilities.Add(ab);
            }

            // The first abilities.Count buttons are shown and styled and the rest are hidden;
            // abilities beyond the button count get no button.
            for (var i = 0; i < abilityButtons.Length; i++)
            {
                var button = abilityButtons[i];
                if (i < abilities.Count)
                {
                    button.gameObject.SetActive(i < abilities.Count);

                    var ability = abilities[i];
                    var buttonUI = button.GetComponent<AbilityButton>();
                    buttonUI.SetColorAccent(buttonVisualConfig.GetCategoryColor(ability));
                    buttonUI.SetIcon(AbilityButtonConfig.GetAbilitySprite(ability));
                    // Variant choice is skipped when no variants are configured, which avoids a
                    // modulo by zero.
                    if (buttonVariants.Length!=0)
                    buttonUI.SetVariation(buttonVariants[AbilityNotRandomChoice(ability)%buttonVariants.Length]);
                    buttonUI.HaveTargets = AbilityHaveTargets(ability, unit);
                }
                else
                {
                    button.gameObject.SetActive(false);
                }
            }

            // Starts from the equipped abilities, then adds unlockable base skills and skills that
            // are not already present; unknown ids are dropped silently here.
            allCharacterAbilities.Clear();
            allCharacterAbilities.AddRange(abilities);
            // Need to add back the unavailable unlockable abilities.
            if (unit.config != null)
            {
                if (unit.config.unlockableBaseSkills != null)
                    foreach (var ability in unit.config.unlockableBaseSkills)
                    {
                        var ab = data.AbilityById.GetValueOrDefault(ability);
                        if (ab != null && !allCharacterAbilities.Contains(ab))
                        {
                            allCharacterAbilities.Add(ab);
                        }
                    }

                if (unit.config.skills != null)
                    foreach (var ability in unit.config.skills)
                    {
                        var ab = data.AbilityById.GetValueOrDefault(ability);
                        if (ab != null && !allCharacterAbilities.Contains(ab))
                        {
                            allCharacterAbilities.Add(ab);
                        }
                    }
            }
            allCharacterAbilityMenu.SetData(allCharacterAbilities,-1);
            allAbilitiesMenu.SetData(data.abilities,-1);
            // These fixed ids resolve to null when the data lacks them, and the null is passed on
            // to SetData.
            summonTeamMemberButton.SetData(data.AbilityById.GetValueOrDefault("cw.summon_team_preview"));
            tmpWalkHorizontal.SetData(data.AbilityById.GetValueOrDefault("cw.walk_horizontal"));
            tmpWalkVertical.SetData(data.AbilityById.GetValueOrDefault("cw.walk_vertical"));
            // With gamepad or keyboard styling, focus moves to the first button without starting a
            // preview.
            if (ControllerEngine.instance.UseGamepadKeyboardOutlineStyle)
            {
                SelectFirstAbility(false, true);
            }
        }

        public void ToggleOtherActionMenu()
        {
            // Debug menus are shown or hidden from the dev-tools flag only when the menu is about
            // to open.
            if (!otherActionsMenu.isActiveAndEnabled)
            {
                foreach (var debugMenu in debugMenus)
                {
                    debugMenu.SetActive(Data.DevTools.DevToolsEnabled);
                }
            }

            otherActionsMenu.Toggle();
            
        }

        public void SummonTeamMember()
        {
            // Uses the singleton instances rather than the stored UIInteractions, so this does not
            // depend on Init having been called on this object.
            AbilitySelection.instance.otherActionsMenu.Close();
            var inter = CombatUIInteractions.instance;
            inter.events.SendEvent<AbilityPreviewStop>();
            inter.SummonTeamMember();
        }
        public void SelectFirstAbility(bool activatePreview = false, bool ignoreEnableState = false)
        {
            var movableUI = moreButton;
            bool useButtonA = false;
            // Falls back to the More button when the first ability button is not active and
            // enabled, unless ignoreEnableState forces the first button.
            if (abilityButtons[0].isActiveAndEnabled || ignoreEnableState)
            {
                movableUI = abilityButtons[0];
                useButtonA = true; 
            }
            movableUI.Select();
            
            // There is nothing to describe when the More button took focus or the unit has no
            // abilities.
            if (!useButtonA || abilities.Count == 0)
                return;
            
            // With activatePreview the full hover runs, including the preview event; otherwise
            // only the description is updated.
            if (activatePreview)
            {
                HoverAbility(abilities[0]);
            }
            else
            {
                this.GetComponent<AbilityDescriptionUI>().SetFromAbility(abilities[0],UIInteractions?.events);
            }
        }

        public void OnCancel(BaseEventData eventData)
        {
            var selected = eventData.selectedObject;
            if (!selected)
            {
                EventBubbling.ForwardToParent(gameObject,eventData,ExecuteEvents.cancelHandler);
                return;
            }
            var button = selected.GetComponent<Button>();
            // Cancel on an ability button with an active preview only ends the preview; a second
            // cancel, or a cancel anywhere else, bubbles to the parent.
            if (selected != null && abilityButtons.Contains(button) && previewingAbility!=null)
            {
                HoverLeaveAbility();
            }
            else
            {
                EventBubbling.ForwardToParent(gameObject,eventData,ExecuteEvents.cancelHandler);
            }
        }

        public void OnHoverOtherActions()
        {
            HoverLeaveAbility();
            ClearAbilityDescriptionText();
            nameField.text = otherActionLabel.GetLocalizedString();
        }

        public void OnHoverStopOtherActions()
        {
            // Leaves the name alone if an ability preview has started meanwhile, so that ability's
            // name is not erased.
            if (previewingAbility == null)
                nameField.text = "";
        }

        private bool AbilityHaveTargets(CombatAbility ability,CombatUnit unit)
        {
            return UIInteractions.AbilityHaveTargets(ability, unit);
        }
    }
}
