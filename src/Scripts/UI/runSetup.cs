/*
 * Item views for the run setup screen. RunSetupCharButton draws a character slot from its
 * selection config: an empty slot hides the portrait, lock image and start bonus, and a filled one
 * shows the portrait and role icon and colours the background by state. Its Toggle forwards the
 * press to the parent character selection menu. RunSetupModCheckbox shows one modifier toggle,
 * stores the ticked state and, for challenges, lets the parent menu refuse the change. Its tooltip
 * handlers fill an artifact tooltip and a hint text evaluated against the effect's constants.
 */
using UnityEngine;
using NorviVan.UI;
using UnityEngine.UI;
using UnityEngine.Localization;
using TMPro;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    class RunSetupCharButton : DataItemDisplayBase<CharacterSelectionMenu.UnitSelectionConfig>
    {
        public Image portrait;
        public Image background;
        public Image lockImage;

        public Color normalBackground;
        public Color selectionLockedBackground;

        public Color startBonusBackground;
        public Color selectedstartBonusBackground;

        public Color selectedBackground;

        public Color lockedPortraitShade;

        public bool candidateStyle = false;
        public LocalizedString lockedMessage;

        public UITextHint tooltipComponent;
        public CharacterUIInfo charUIConfig;

        public Image smallRoleIcon;

        public GameObject startBonus;

        public override void SetData(object data)
        {
            base.SetData(data);
            // Hidden first so the role icon appears only when role visuals exist and the unit is
            // not locked.
            smallRoleIcon.enabled = false;

            if (Data == null)
            {
                portrait.enabled = false;
                background.color = normalBackground;
                lockImage.enabled = false;
                startBonus.SetActive(false);
                return;
            }

            portrait.enabled = true;
            portrait.sprite = SceneSingleton<ResourceManager>.instance.GetSmallPortrait(Data.unit);
            var visuals = charUIConfig.GetRoleVisuals(Data.unit.role);

            if (visuals != null && !Data.locked)
            {
                smallRoleIcon.enabled = true;
                smallRoleIcon.color = visuals.color;
            }

            startBonus.SetActive(Data.startBonus);
            if (candidateStyle)
            {
                lockImage.enabled = Data.locked;

                // Priority is selection lock, then selected, then start bonus, then normal; for
                // example, a slot that is both selected and has a start bonus uses
                // selectedstartBonusBackground.
                if (Data.selectionLocked)
                {
                    background.color = selectionLockedBackground;
                }
                else if (Data.selected)
                {
                    background.color = Data.startBonus? selectedstartBonusBackground : selectedBackground;
                }
                else if (Data.startBonus)
                {
                    background.color = startBonusBackground;
                }
                else
                {
                    background.color = normalBackground;
                }
                portrait.color = Data.locked ? lockedPortraitShade : Color.white;

                // The tooltip is active only for locked units and then shows the locked message.
                tooltipComponent.enabled = Data.locked;
                if (Data.locked)
                {
                    tooltipComponent.tooltipDesc = lockedMessage.GetLocalizedString();
                }
            }
            else
            {
                // Outside candidate style, the lock image and tooltip follow the selection lock
                // instead of the unit lock.
                lockImage.enabled = Data.selectionLocked;
                tooltipComponent.enabled = Data.selectionLocked;
                if (Data.selectionLocked)
                {
                    tooltipComponent.tooltipDesc = lockedMessage.GetLocalizedString();
                }
            }
        }

        public void Toggle()
        {
            // Does nothing when no CharacterSelectionMenu is found among the parents.
            var parentCsm = GetComponentInParent<CharacterSelectionMenu>();
            if (parentCsm == null)
            {
                return;
            }
            parentCsm.CharacterPressed(Data);
        }
    }


    /// <summary>
    /// Shared state for one modifier entry; CustomModeMenu reads and writes the used flag when
    /// converting between rules and controls.
    /// </summary>
    public class SetupModifierCheckboxData
    {
        public StatusEffectConfig effect;
        public CombatData.Artifact artifact;
        public bool used;
    }

    public class RunSetupModCheckbox : DataItemDisplayBase<SetupModifierCheckboxData>, ITooltipEventHandler
    {
        public bool challange = true;

        public TMP_Text label;
        public Toggle toggle;
        public override void SetData(object data)
        {
            base.SetData(data);
            label.text = Data.effect.Name;
            toggle.SetIsOnWithoutNotify(Data.used);
        }



        public void OnValueChange(bool on)
        {
            // The flag is set before the parent is asked, so the parent sees the new state; on
            // refusal, the toggle and the flag are reverted without notification and the error
            // sound plays.
            Data.used = on;
            if (challange)
            {
                var parentCsm = GetComponentInParent<CharacterSelectionMenu>();
                if (parentCsm == null)
                {
                    return;
                }
                bool allowed = parentCsm.TryToggleChallenge(Data, on);
                if (!allowed)
                {
                    toggle.SetIsOnWithoutNotify(!on);
                    Data.used = !on;
                    MusicHandler.currentHandler.PlayUISound(MusicHolder.instance.errorSound, 2f);
                }
            }
        }

        public void OnTooltipShow(TooltipShowEvent ev)
        {
            var tooltipView = ev.instance.GetComponent<ArtifactTooltip>();
            tooltipView.SetupData(Data.artifact);
        }

        public void BeforeTooltipShow(TooltipBeforeShowEvent ev)
        {
            var hint = GetComponent<UITextHint>();
            if (hint != null)
            {
                // The context holds the combat built-ins; c is bound only when the effect has
                // constants, while statusConfig is always bound.
                var eval = new Expression.EvalContext(ExpressionRootVars.COMBAT_BUILTINS);
                {
                    var c = Data.effect?.constants;
                    if (c != null)
                    {
                        eval.SetVar("c", c);
                    }
                }

                eval.SetVar("statusConfig", Data.effect);

                hint.tooltipName = Data.effect.Name;
                // With no description, the hint text is set to null.
                hint.tooltipDesc = Data.effect.description?.GetLocalizedString(eval);
            }
        }
    }
}
