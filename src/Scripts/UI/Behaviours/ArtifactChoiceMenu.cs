/*
 * Offers a reward as a choice among a few artifacts. Show asks RewardGenerator for every candidate
 * and finalizes one artifact, whose rarity decides the batch. It then wraps each offered artifact
 * in a display state with its own expression context for tooltips and opens the menu. Picking an
 * artifact adds it to the session and awards trinket points from the reward's range. Skipping
 * needs a yes in the confirm window. Either way the menu closes and onComplete runs.
 */
using NorviVan.UI;
using static NorviVan.Expression;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace NorviVan.UI
{

    [RequireComponent(typeof(SimpleMenu))]
    public class ArtifactChoiceMenu : MonoBehaviour, ISubmitHandler, ICancelHandler
    {

        private SimpleMenu _menu;
        /// <summary>
        /// The SimpleMenu that RequireComponent guarantees, fetched on first use and cached.
        /// </summary>
        public SimpleMenu menu
        {
            get
            {
                if (_menu == null)
                {
                    _menu = GetComponent<SimpleMenu>();
                }
                return _menu;
            }
        }

        public ConfirmWindow confirmWindow;
        public DataItemContainer itemList;
        public LocalizedString confirmMessage;
        public GameObject skipButton;

        void Start()
        {

        }

        void Update()
        {

        }

        private void GetCandidates(Reward reward, List<ArtifactDisplayState> result)
        {
        }

        private UnityAction onComplete;

        private bool skipable = true;

        /// <summary>
        /// Returns false without opening when there are no candidates or FinalizeArtifact returns
        /// null; in that second case onComplete has already been stored but is not called.
        /// </summary>
        public bool Show(Reward reward, List<Reward> otherRewards, UnityAction onComplete = null)
        {
            var candidates = new List<ArtifactDisplayState>();

            var allArtifacts = new List<CombatData.Artifact>();

            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;
            var profile = Profile.GetSaveSlot();

            var rewardCtx = new RewardGenerator.RewardProcessingContext(profile, null, otherRewards);
            RewardGenerator.GetArtifactCandidates(allArtifacts, reward, combatData, rewardCtx);
            rewardConfig = reward;
            if (allArtifacts.Count == 0)
            {
                return false;
            }
            this.onComplete = onComplete;


            // Two choices are offered, or three while the session holds the "cw.lilac" artifact.
            int num = 2;
            var lilac = profile.session.artifacts.Find((GameSession.ArtifactState x) => x.id == "cw.lilac");
            if (lilac != null)
            {
                num += 1; 
            }

            var rnd = new UnityRandomGenerator();
            Expression.EvalContext context = SessionRuntime.instance.ExpressionContext;

            // The finalized artifact's rarity decides which candidates make up the batch.
            var firstBatch = RewardGenerator.FinalizeArtifact(reward, rewardCtx, combatData);
            if (firstBatch == null)
            {
                return false;
            }

            var fisrtArtifact = combatData.artifacts.ItemById(firstBatch.name);
            var candidateSameRarity = allArtifacts.FindAll((x) => (x.rarity == fisrtArtifact.rarity));
            // Too few of that rarity: other-rarity artifacts go to RandomChoice for the missing
            // count, and the same-rarity ones are appended. With num 2 and one same-rarity
            // candidate, RandomChoice is asked for 1.
            if (candidateSameRarity.Count < num)
            {
                allArtifacts.RemoveAll((x) => (x.rarity == fisrtArtifact.rarity));
                rnd.RandomChoice(allArtifacts, num - candidateSameRarity.Count);
                allArtifacts.AddRange(candidateSameRarity);
            }
            else
            {
                rnd.RandomChoice(candidateSameRarity, num);
                allArtifacts = candidateSameRarity;
            }

            foreach (var artifact in allArtifacts)
            {
                var ds = new ArtifactDisplayState();
                ds.artifact = artifact;
                ds.amount = -1;
                ds.effect = null;
                // Each candidate gets its own copy of the context, with "c" bound to the status
                // effect constants when they exist and "statusConfig" bound to the config, which
                // may be null.
                Expression.EvalContext tooltipContext = context.Copy();
                StatusEffectConfig statusConfig = combatData.StatusEffectById.GetValueOrDefault(artifact.id);
                var bb = statusConfig?.constants;
                if (bb != null)
                {
                    tooltipContext.SetVar("c", bb);
                }
                tooltipContext.SetVar("statusConfig", statusConfig);
                ds.context = tooltipContext;
                candidates.Add(ds);
            }

            itemList.SetData(candidates);
            ResourceManager res = SceneSingleton<ResourceManager>.instance;
            if (skipable)
            {
                skipButton.SetActive(true);
            }
            else
            {
                skipButton.SetActive(false);
            }

            menu.Open();
            return true;
        }

        private Reward rewardConfig;

        public void UseSelected()
        {
            var artifact = (ArtifactDisplayState)itemList.SelectedData;
            if (artifact?.artifact != null)
            {
                SessionRuntime.instance.AddArtifact(artifact.artifact.id, true);
                // Points are looked up by rangeLow clamped into the table. With a table of length
                // 4, rangeLow 7 uses index 3 and a negative value uses index 0.
                float add = CampaignRules.TRINKET_SCORES[Math.Clamp(rewardConfig.rangeLow, 0, CampaignRules.TRINKET_SCORES.Length - 1)];
                Profile.GetSession().trinketPoints += add + 0f;
            }
            // The menu closes and onComplete runs even when nothing was selected.
            menu.Close();
            if (onComplete != null) onComplete();
        }

        public void OnSubmit(BaseEventData _eventData)
        {
            UseSelected();
        }

        /// <summary>
        /// Ignored while menu input is disabled or skipping is off; a confirmed skip closes the
        /// menu and calls onComplete without adding an artifact.
        /// </summary>
        public void TryCancel()
        {
            if (!menu.InputEnabled || !skipable)
            {
                return;
            }
            confirmWindow.Question(confirmMessage.GetLocalizedString(), delegate (bool result)
            {
                if (result)
                {
                    menu.Close();
                    if (onComplete != null) onComplete();
                }
            });
        }

        public void OnCancel(BaseEventData eventData)
        {
            TryCancel();
        }
    }
}
