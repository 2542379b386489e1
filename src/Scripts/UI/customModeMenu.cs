/*
 * Edits a CampaignRules value for custom mode through sliders and modifier checkboxes. On enable,
 * it collects every artifact whose status effect is tagged as a game or challenge modifier into a
 * checkbox list shown by the data container. Assigning rules stores them and pushes them into the
 * controls; reading rules writes the controls back into the stored rules and returns them. Opening
 * the menu refreshes the controls from the stored rules.
 */
using System.Collections.Generic;
using UnityEngine;
using NorviVan.UI;
using UnityEngine.Localization;

namespace NorviVan.UI
{
    public class CustomModeMenu : MonoBehaviour, IMenuEventHandler
    {
        public SliderWithNumber teamSize;
        public SliderWithNumber fixedSelection;
        public SliderWithNumber initialFood;
        public SliderWithNumber initialFuel;
        public SliderWithNumber combatDifficulty;

        public RectTransform modifierContainer;
        public DataItemContainer modifierDataDisplay;

        void OnEnable()
        {
            FillModifiers();
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            switch (ev.type)
            {
                case MenuEvent.Type.Opened:
                    RefreshFromRules();
                    break;
            }
        }

        public void RefreshFromRules()
        {
            teamSize.SetValueWithoutNotify(ruleChanges.initialTeamSize);
            fixedSelection.SetValueWithoutNotify(ruleChanges.fixedSelection);
            initialFood.SetValueWithoutNotify(ruleChanges.initialFood);
            initialFuel.SetValueWithoutNotify(ruleChanges.initialFuel);
            // A missing difficulty modifier is shown as 0.
            combatDifficulty.SetValueWithoutNotify(ruleChanges.combatDifficultyModifier ?? 0);

            var activeMods = new HashSet<string>();
            if (ruleChanges.initialArtifacts != null)
            {
                foreach (var artifactData in ruleChanges.initialArtifacts)
                {
                    activeMods.Add(artifactData.id);
                }
            }

            foreach (var mod in modifiers)
            {
                // A modifier is ticked only when its effect id is among the rules' initial
                // artifacts; all others are cleared.
                mod.used = activeMods.Contains(mod.effect.id);
            }
            modifierDataDisplay.RefreshItemViews();
        }

        CampaignRules UiToRules()
        {
            ruleChanges.initialTeamSize = teamSize.OptionalValue;
            ruleChanges.fixedSelection = fixedSelection.OptionalValue;
            ruleChanges.initialFood = initialFood.OptionalValue;
            ruleChanges.initialFuel = initialFuel.OptionalValue;
            ruleChanges.combatDifficultyModifier = combatDifficulty.Value;
            // The artifact list is replaced, not appended to, and is rebuilt from the ticked
            // modifiers in list order.
            ruleChanges.initialArtifacts = new List<CampaignRules.ArtifactSetup>();

            foreach (var mod in modifiers)
            {
                if (mod.used)
                {
                    ruleChanges.initialArtifacts.Add(new CampaignRules.ArtifactSetup() { id = mod.effect.id });
                }
            }

            ruleChanges.customMode = true;

            return ruleChanges;
        }

        private CampaignRules ruleChanges = new();
        private List<SetupModifierCheckboxData> modifiers = new();

        void FillModifiers()
        {
            var data = SingletonTemplate<GameData>.instance.combatData;

            modifiers.Clear();
            foreach (var artifact in data.artifacts.items)
            {
                // Artifacts without a matching status effect are skipped.
                var status = data.StatusEffectById.GetValueOrDefault(artifact.id);
                if (status != null && (status.tags.Contains("game_modifier") || status.tags.Contains("challenge_modifier")))
                {
                    modifiers.Add(new
                    SetupModifierCheckboxData()
                    {
                        artifact = artifact,
                        effect = status,
                        used = false
                    });
                }
            }

            modifierDataDisplay.SetData(modifiers);
        }

        public CampaignRules rules
        {
            set
            {
                ruleChanges = value;
                RefreshFromRules();
            }
            // Reading this property has a side effect: it first copies the current control values
            // into the rules.
            get
            {
                ruleChanges = UiToRules();
                return ruleChanges;
            }
        }
    }
}
