/*
 * Colors the tooltip's rarity label and fills its text from the visual config entry for the
 * artifact's rarity, using an empty string when that entry has no big rarity text.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

using TMPro;

namespace NorviVan.UI
{
    public class ArtifactTooltip : MonoBehaviour
    {
        public ArtifactsVisualConfig visualConfig;
        public TMP_Text rarity;

        public void SetupData(CombatData.Artifact artifact)
        {
            var mgr = GetComponent<BasicHintDisplay>();
            var visuals = visualConfig.GetVisuals(artifact);
            rarity.color = visuals.color;
            rarity.text = visuals.rarityBig?.GetLocalizedString() ?? "";
        }
    }
}
