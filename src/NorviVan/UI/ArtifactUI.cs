/*
 * Builds the list of artifact display states, either from the running combat or from the saved
 * session, and hands it to a DataItemContainer. Start ties combat events to RefreshFromCombat in
 * every scene. Only when a MapUI exists does it also refresh from the session at once and
 * subscribe to map and artifact-change events. The combat path reads live status effects for
 * counts and context; the session path reads saved artifact references and counters. Each state
 * carries an expression context that is used later to format descriptions.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

using TMPro;

namespace NorviVan.UI
{
    public class ArtifactUI : MonoBehaviour
    {
        public DataItemContainer itemDisplay;

        public void Start()
        {
            ObserverEngineScene.Events.AddListener<CombatStartEvent>((o, ev) =>
                {
                    RefreshFromCombat();
                }, null);
            ObserverEngineScene.Events.AddListener<CombatSystemChanged>((o, ev) =>
                {
                    RefreshFromCombat();
                }, null);
            ObserverEngineScene.Events.AddListener<UiCombatRunner.UIRefreshEvent>((o, ev) =>
            {
                RefreshFromCombat();
            }, null);
            // Session-based refresh and its listeners are set up only while a MapUI singleton
            // exists.
            if (SceneSingleton<MapUI>.instance != null)
            {
                RefreshFromSession();
                ObserverEngineScene.Events.AddListener<MapEventDone>((o, ev) =>
                {
                    RefreshFromSession();
                }, null);

                ObserverEngineScene.Events.AddListener<SessionRuntime.ArtifactsChange>((o, ev) =>
                {
                    RefreshFromSession();
                });
                ObserverEngineScene.Events.AddListener<ArtifactChangeEvent>((o, ev) =>
                {
                    RefreshFromSession();
                });
            }
        }

        public void RefreshFromCombat()
        {
            // Does nothing when the scene has no CombatUIInteractions singleton.
            var combat = SceneSingleton<CombatUIInteractions>.instance;
            if (combat != null)
            {
                RefreshFromCombat(combat.runner);
            }
        }
        void RefreshFromSession()
        {
            RefreshFromSession(Profile.GetSession());
        }

        public void RefreshFromCombat(CombatRunner combat)
        {
            List<ArtifactDisplayState> states = new List<ArtifactDisplayState>();
            // Only system configs that are artifacts become entries, kept in their order.
            foreach (var sys in combat.systemConfigs)
            {
                if (sys is CombatData.Artifact artifact)
                {
                    ArtifactDisplayState state = new ArtifactDisplayState();
                    state.artifact = artifact;
                    // -1 means no count until a live effect supplies one.
                    state.amount = -1;
                    var ctx = new Expression.EvalContext(ExpressionRootVars.COMBAT_BUILTINS);
                    ctx.Add("combat", combat);
                    bool found = false;
                    var unit = combat.UnitWithCurrentTurn();
                    // Token and Player artifacts read the effect on the unit whose turn it is.
                    // With no such unit, neither branch matches and the config fallback below
                    // runs.
                    if (unit != null && (artifact.applyTo == CombatData.CombatSystem.ApplyTo.Token || artifact.applyTo == CombatData.CombatSystem.ApplyTo.Player))
                    {
                        StatusEffect effect = unit.GetStatusEffect(artifact.ID);
                        if (effect != null)
                        {
                            state.amount = (int)effect.Amount;
                            ctx.Add("statusEffect", effect);
                            found = true;
                            state.effect = effect;
                        }
                    }
                    else if(artifact.applyTo == CombatData.CombatSystem.ApplyTo.Global)
                    {
                        StatusEffect effect = combat.globalSystems.GetStatusEffect(artifact.id);
                        // A global artifact with no live global effect is left out of the list
                        // entirely, unlike the unit-bound ones.
                        if (effect == null)
                            continue;
                        state.amount = (int)effect.Amount;
                        state.effect = effect;
                        ctx.Add("statusEffect", effect);
                        found = true;
                    }
                    // Without a live effect, the description context gets the status config, plus
                    // its constants as "c" when it has any.
                    if(!found)
                    {
                        var statusCfg = combat.data.StatusEffectById.GetValueOrDefault(artifact.id);

                        if (statusCfg?.constants != null)
                            ctx.Add("c", statusCfg.constants);
                        ctx.SetVar("statusConfig",statusCfg);
                    }
                    state.context = ctx;
                    states.Add(state);
                }
            }

            // Replaces the whole displayed list, so an empty list clears it.
            itemDisplay.SetData<ArtifactDisplayState>(states);
        }

        public void RefreshFromSession(GameSession session)
        {
            var data = GameData.instance.combatData;
            List<ArtifactDisplayState> states = new List<ArtifactDisplayState>();

            foreach (var artifactRef in session.artifacts)
            {
                // References whose id matches no artifact in the game data are skipped.
                var artifact = data.artifacts.ItemById(artifactRef.id);
                if (artifact != null)
                {
                    ArtifactDisplayState state = new ArtifactDisplayState();
                    state.artifact = artifact;
                    state.amount = -1;

                    // Only persistent global artifacts show a count: the saved counter first,
                    // replaced by the live global effect's amount when SessionRuntime has one.
                    if (artifact.persistent && artifact.applyTo == CombatData.CombatSystem.ApplyTo.Global)
                    {
                        state.amount = artifactRef.counter;
                        var effect = SessionRuntime.instance.GetGlobalEffect(artifact.id);
                        if (effect != null)
                            state.amount = effect.Amount;
                    }

                    // The variables below are set on the context returned by Copy(), not on the
                    // session's ExpressionContext.
                    state.context = SessionRuntime.instance.ExpressionContext.Copy();
                    var statusCfg = data.StatusEffectById.GetValueOrDefault(artifact.id);
                    var constants = statusCfg?.constants;
                    if(constants != null)
                        state.context.SetVar("c", constants);

                    state.context.SetVar("statusConfig",statusCfg);

                    states.Add(state);
                }
            }

            itemDisplay.SetData<ArtifactDisplayState>(states);
        }
    }

    [System.Serializable]
    public class ArtifactVisuals
    {
        public Color color;
        public Material UIIconMaterial;
        public string extraLabel;
        public LocalizedString rarityBig;
    }

    [CreateAssetMenu(fileName = "ArtifactVisualConfig", menuName = "NorviVan/ArtifactVisualConfig", order = 0)]
    public class ArtifactsVisualConfig : ScriptableObject
    {
        public ArtifactVisuals[] items;
        public ArtifactVisuals fallback;

        /// <summary>
        /// Rarity indexes items directly. With three items, rarity 2 gets the last one, while 3 or
        /// -1 get fallback.
        /// </summary>
        public ArtifactVisuals GetVisuals(int rarity)
        {
            if (rarity >= 0 && rarity < items.Length)
                return items[rarity];
            return fallback;
        }
        public ArtifactVisuals GetVisuals(CombatData.Artifact artifact)
        {
            return GetVisuals(artifact.rarity);
        }
    }
}
