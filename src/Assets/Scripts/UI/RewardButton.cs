/*
 * Shows a hover tooltip for a reward, but only for artifact rewards. The reward's name is used as
 * the ID to look up both an artifact and a status effect. When both exist, a pooled tooltip shows
 * the effect's name and evaluated description, along with the artifact's details. SetData must be
 * called before hovering; otherwise no hint appears.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan.UI
{
    public class RewardButton : UIHoverHintBase
    {
        public GameObject artifactTooltipPrefab;
        Reward reward;

        public void SetData(Reward reward)
        {
            this.reward = reward;
        }

        public override GameObject ShowHint()
        {
            var combatData = GameData.instance.combatData;
            if (reward == null)
            {
                return null;
            }
            // Other resource types, and artifacts lacking either lookup, yield no hint.
            if (reward.resource == "artifact")
            {
                var artifact = combatData.artifacts.ItemById(reward.name);
                var effect = combatData.StatusEffectById.GetValueOrDefault(reward.name);
                if (artifact != null && effect != null)
                {
                    var newReward = IxnenexPoolManager.Create(artifactTooltipPrefab).GetComponent<BasicHintDisplay>();
                    var evalContext = new Expression.EvalContext(ExpressionRootVars.COMBAT_BUILTINS);
                    evalContext.Add("c", effect.constants);
                    evalContext.SetVar("statusConfig", effect);
                    newReward.SetData(effect.Name, effect.description?.GetLocalizedString(evalContext));
                    newReward.GetComponent<ArtifactTooltip>().SetupData(artifact);
                    return hint = TooltipEngine.current.ShowHint(newReward.gameObject, this, transform as RectTransform);
                }
            }

            return null;
        }
    }
}
