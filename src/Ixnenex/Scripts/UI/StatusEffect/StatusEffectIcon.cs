/*
 * Draws either one status effect icon or, in "more" mode, a count of overflow effects. Show picks
 * the sprite (the config icon through ResourceManager, else defaultSprite), centers it and sets
 * the count text. ShowMore clears the single effect and keeps the list with a skip count. While
 * the object is enabled, it listens for scene events: hover toggling switches the tooltip, the
 * selectable and allowHover on or off, and a blink message for the current effect plays a punch
 * animation. Pointer enter and exit send StatusEffectHoverEvent, and in more mode they open and
 * close the group panel. The tooltip shows either one effect or the group.
 */
using System.Collections.Generic;
using NorviVan;
using UnityEngine;
using NorviVan.UI;
using DG.Tweening;
using TMPro;
using UnityEngine.EventSystems;

namespace NorviVan
{
    /// <summary>
    /// MonoBehaviour representing a single icon for an status effect.
    /// </summary>
    public class StatusEffectIcon : MonoBehaviour, ITooltipEventHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public SpriteRenderer drawer;
        public TMP_Text countText;

        public Sprite defaultSprite;

        private StatusEffect currentStatusEffect = null;

        /// <summary>
        /// This is the same list object passed to ShowMore, not a copy, so later changes the caller
        /// makes to that list show up in the tooltip and the group panel.
        /// </summary>
        private List<StatusEffect> moreEffects = null;

        /// <summary>
        /// The number of leading entries already drawn as separate icons, which the group view
        /// skips.
        /// </summary>
        private int moreSkip;

        private UIHintBase tooltip;
        private GameWorldExtraSelectable extraSelectable;

        public bool isMore = false;

        private void Awake()
        {
            tooltip = GetComponent<UIHintBase>();
            extraSelectable = GetComponent<GameWorldExtraSelectable>();
        }

        public void Show(StatusEffect effect)
        {
            // countText is optional here, while ShowMore uses it without a check.
            if (countText != null)
            {
                long amount = effect.Amount;
                bool show = effect.config.ShouldShowAmount(amount);

                countText.enabled = show;
                if (show)
                {
                    countText.text = amount.ToString();
                }
            }

            Sprite spriteToUse = null;
            if (!string.IsNullOrEmpty(effect.config.icon))
            {
                spriteToUse = SceneSingleton<ResourceManager>.instance.GetSprite(effect.config.icon);
            }

            if (spriteToUse == null)
            {
                spriteToUse = defaultSprite;
            }

            drawer.sprite = spriteToUse;

            if (spriteToUse != null)
            {
                // Shifts the sprite by half its pixel size to center it. Integer division
                // truncates toward zero, so a width of 13 gives -13 / 2 = -6.
                int xOffset = -Mathf.RoundToInt(spriteToUse.rect.width) / 2;
                int yOffset = -Mathf.RoundToInt(spriteToUse.rect.height) / 2;

                drawer.transform.localPosition = new Vector3(xOffset, yOffset, 0);
            }

            currentStatusEffect = effect;
        }

        public void ShowMore(List<StatusEffect> effectsToShow, int offset = 0)
        {
            currentStatusEffect = null;
            moreSkip = offset;
            // For example, 7 effects with offset 4 give 3. A count of 1 or less hides the number.
            int amount = effectsToShow.Count - offset;
            moreEffects = effectsToShow;
            if (amount > 1)
            {
                countText.text = amount.ToString();
                countText.enabled = true;
            }
            else
            {
                countText.enabled = false;
            }
        }

        private bool allowHover = true;

        private void OnEnable()
        {
            // Subscribed while enabled and removed in OnDisable. The null-conditional there skips
            // removal when EventsDontCreate is null.
            ObserverEngineScene.Events.AddListener<HoverInteractionsEnabled>(OnHoverInteractionsEnabled);
            ObserverEngineScene.Events.AddListener<StatusEffectBlinkMessage>(OnStatusEffectBlink);
        }

        private void OnDisable()
        {
            ObserverEngineScene.EventsDontCreate?.RemoveListener<HoverInteractionsEnabled>(OnHoverInteractionsEnabled);
            ObserverEngineScene.EventsDontCreate?.RemoveListener<StatusEffectBlinkMessage>(OnStatusEffectBlink);
        }

        private void OnHoverInteractionsEnabled(object o, HoverInteractionsEnabled ev) {
            allowHover = ev.enabled;
            
            if(tooltip) {
                tooltip.enabled = ev.enabled;
            }
            if(extraSelectable) {
                extraSelectable.enabled = ev.enabled;
            }
        }

        private void OnStatusEffectBlink(object o, StatusEffectBlinkMessage ev) {
            if(ev.effect != currentStatusEffect) return;

            // DOKill(true) completes any running tween first, so repeated blinks start from the
            // final scale and do not stack.
            transform.DOKill(true);
            transform.DOPunchScale(new Vector3(2f, 2f, 1f), .5f, 3, .8f).From();
        }

        public void OnTooltipShow(TooltipShowEvent ev)
        {
            // A single effect takes priority; the group tooltip is shown only in more mode with a
            // list present.
            if(currentStatusEffect != null) {
                ev.instance.GetComponent<StatusEffectTooltip>().Show(currentStatusEffect);
            }
            else if(isMore && moreEffects != null)
            {
                ev.instance.GetComponent<StatusEffectInfoGroup>().Show(moreEffects, skip: moreSkip);
            }
        }

        public void BeforeTooltipShow(TooltipBeforeShowEvent ev)
        {
            
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Reacts only to an active or simulated pointer enter, and then only while hover
            // interactions are enabled.
            if(!eventData.IsActivePointerEnter() && !eventData.IsSimulatedPointerEvent()) return;
            if(!allowHover) return;

            if(currentStatusEffect != null) {
                ObserverEngineScene.Events.SendEvent(this, new StatusEffectHoverEvent() {
                    start = true,
                    effect = currentStatusEffect
                });
            }
            
            if(isMore) {
                // More mode needs a CombatUnitDrawer in a parent to know which unit's effects the
                // group panel shows.
                var currentUnitDrawer = GetComponentInParent<CombatUnitDrawer>();
                CombatUIInteractions.instance.ShowStatusEffectGroup(currentUnitDrawer.unit, moreEffects, moreSkip);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // The end-of-hover event is sent on every exit, even when the enter was filtered out.
            ObserverEngineScene.EventsDontCreate?.SendEvent(this, new StatusEffectHoverEvent() {
                start = false
            });
            if(isMore) {
                CombatUIInteractions.instance.HideStatusEffectGroup();
            }
        }
    }
}
