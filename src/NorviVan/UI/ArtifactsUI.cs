/*
 * Displays artifacts from ArtifactDisplayState entries, each pairing an artifact with a count, its
 * live status effect if there is one, and an expression context. ArtifactIndicator draws the icon,
 * count, rarity marker and disabled look from the status effect config that shares the artifact's
 * id. It also punches its scale on a matching blink message and reports hover start and end as
 * events. ArtifactChoiceItem reuses an indicator for its icon and adds the config's name and
 * description.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using TMPro;
using UnityEngine.TextCore.Text;
using UnityEngine.Localization.SmartFormat.Utilities;

namespace NorviVan.UI
{
    internal class ArtifactChoiceItem : DataItemDisplayBase<ArtifactDisplayState>
    {
        public TMP_Text nameText;
        public TMP_Text descriptionText;
        public ArtifactIndicator icon;
        public override void SetData(object data)
        {
            base.SetData(data);
            // The indicator gets the same state, so the icon and the text describe the same
            // artifact.
            icon.SetData(data);
            var cfg = GameData.instance.combatData.StatusEffectById.GetValueOrDefault(Data.artifact.id);
            // Without a config, the texts keep whatever they showed before.
            if (cfg == null)
                return;

            nameText.text = cfg.Name;
            // The description is formatted with the state's context, which can supply values such
            // as "c" or "statusEffect".
            descriptionText.text = cfg.description?.GetLocalizedString(Data.context);

        }
    }

    public class ArtifactDisplayState
    {
        public CombatData.Artifact artifact;
        /// <summary>
        /// -1 when the source gave no count.
        /// </summary>
        public long amount;
        public Expression.EvalContext context;

        public StatusEffect effect;
    }
    public class ArtifactIndicator : DataItemDisplayBase<ArtifactDisplayState>, ITooltipEventHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public Image icon;
        public TMP_Text number;
        public UITextHint tooltip;
        public ArtifactsVisualConfig visualConfig;
        public Image marker;
        public Material inactiveMaterial;
        public Color inactiveColor;
        public Material normalMaterial;
        public Image inactiveSprite;

        public override void SetData(object data)
        {
            base.SetData(data);
            StatusEffectConfig cfg = GameData.instance.combatData.StatusEffectById.GetValueOrDefault(Data.artifact.id);
            if (cfg == null)
                return;
            long amount = this.data.amount;
            // The config decides whether this amount is shown, and the text is only rewritten when
            // it is.
            bool visible = cfg.ShouldShowAmount(amount);
            if (number)
            {
                number.gameObject.SetActive(visible);
                if (visible)
                    number.text = amount.ToString();
            }

            var sprite = SceneSingleton<ResourceManager>.instance.GetSprite(cfg.bigIcon);
            icon.sprite = sprite;
            icon.color = Color.white;

            bool disabled = false;
            // Disabled0 greys an artifact at exactly 0; DisablePositive greys it at any amount
            // above 0, for example 2.
            if (cfg.displayStyle == StatusEffectConfig.DisplayStyle.Disabled0 && amount == 0)
                disabled = true;
            if (cfg.displayStyle == StatusEffectConfig.DisplayStyle.DisablePositive && amount > 0)
                disabled = true;

            var visuals = visualConfig.GetVisuals(Data.artifact);

            if (disabled)
            {
                icon.color = inactiveColor;
                icon.material = inactiveMaterial;
            }
            else
            {
                icon.color = Color.white;
                icon.material = normalMaterial;
                // Only artifacts with rarity above 0 get the rarity material, and only when they
                // are not disabled; the marker below follows the same rarity test.
                if (Data.artifact.rarity > 0 && visuals.UIIconMaterial != null)
                {
                    icon.material = visuals.UIIconMaterial;
                }
            }

            if(inactiveSprite != null)
                inactiveSprite.enabled = disabled;

            if (tooltip)
            {
                tooltip.tooltipName = cfg.Name;
                tooltip.tooltipDesc = cfg.description?.GetLocalizedString(Data.context); 
            }
            marker.enabled = Data.artifact.rarity > 0;
            marker.color = visuals.color;
        }

        private void OnEnable()
        {
            ObserverEngineScene.Events.AddListener<StatusEffectBlinkMessage>(OnStatusEffectBlink);
        }
        private void OnDisable()
        {
            // Removal goes through EventsDontCreate with ?., so it is skipped when that returns
            // null.
            ObserverEngineScene.EventsDontCreate?.RemoveListener<StatusEffectBlinkMessage>(OnStatusEffectBlink);
        }

        private void OnStatusEffectBlink(object o, StatusEffectBlinkMessage ev)
        {
            // Compares the effect's config id with the artifact's ID; data may be null before the
            // first SetData.
            if (ev.effect.config.id != data?.artifact?.ID)
                return;
            // Running tweens are completed first, so each punch starts from the resting scale
            // instead of stacking.
            transform.DOKill(true);
            transform.DOPunchScale(new Vector3(1.5f, 1.5f, 1), 0.5f, 3, 0.8f);
        }

        public void OnTooltipShow(TooltipShowEvent ev)
        {
            // The tooltip prefab must carry an ArtifactTooltip component.
            var tooltip = ev.instance.GetComponent<ArtifactTooltip>();
            tooltip.SetupData(Data.artifact);
        }

        public void BeforeTooltipShow(TooltipBeforeShowEvent ev)
        {
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Real enter events count only with a visible, moving cursor; simulated events made by
            // MakeSimulatedPointerEvent pass regardless.
            if (!eventData.IsActivePointerEnter() && !eventData.IsSimulatedPointerEvent())
            {
                return;
            }
            ObserverEngineScene.Events.SendEvent<StatusEffectHoverEvent>(this, new StatusEffectHoverEvent() { start = true, effect = this.Data.effect });
            ObserverEngineScene.Events.SendEvent<ArtifactHoverEvent>(this, new ArtifactHoverEvent() { start = true, artifactDisplay = this.Data });
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // End events carry no effect and no display state.
            ObserverEngineScene.Events.SendEvent<StatusEffectHoverEvent>(this, new StatusEffectHoverEvent() { start = false });
            ObserverEngineScene.Events.SendEvent<ArtifactHoverEvent>(this, new ArtifactHoverEvent() { start = false });
        }
    }
}
