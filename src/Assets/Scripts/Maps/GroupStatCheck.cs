/*
 * Runs one stat check for a whole group. The chosen stat is summed over the active party, or over
 * all team members when target is Team. That sum drives both the displayed odds and the random
 * outcome. Difficulty autoscaling defaults to Party and can be set through the autoscale XML
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using static NorviVan.Reward;
using UnityEngine;

namespace NorviVan
{
    [Serializable]
    public class GroupStatCheck: MapStatCheckBranch
    {
        [DefaultValue(MapStatCheckBranch.DifficultyScaling.Party)]
        [XmlAttribute("autoscale")]
        public DifficultyScaling _autoscale = DifficultyScaling.Party;
        
        override public DifficultyScaling Autoscale => _autoscale;

        [XmlAttribute]
        [DefaultValue(RewardTarget.Default)]
        public RewardTarget target;

        /// <summary>
        /// Every target other than Team, Default included, sums over ActivePartyMembers; an empty
        /// group gives 0.
        /// </summary>
        private int GetStatValue(GameSession session)
        {
            int relevantStatValue = 0;
            
            switch (target)
            {
                case RewardTarget.Party:
                {
                    foreach (var pc in session.ActivePartyMembers)
                    {
                        relevantStatValue += pc.stats.GetStatValue(statCheck.statId);
                    }
                    break;
                }
                case RewardTarget.Team:
                {
                    foreach (var pc in session.teamMembers)
                    {
                        relevantStatValue += pc.stats.GetStatValue(statCheck.statId);
                    }
                    break;
                }
                default:
                {
                    foreach (var pc in session.ActivePartyMembers)
                    {
                        relevantStatValue += pc.stats.GetStatValue(statCheck.statId);
                    }
                    break;
                }
            }

            return relevantStatValue;
        }

        public override string FormatCosts(GameSession gameSession)
        {
            string costs = base.FormatCosts(gameSession);

            // A space separates the base costs from the probability text only when there are base
            // costs.
            if (costs != "")
            {
                costs += " ";
            }


            int relevantStatValue = GetStatValue(gameSession);
            // Any target but Team is labelled Party, which matches the group GetStatValue sums.
            string targetStr = (target == RewardTarget.Team) ? "Team" : "Party";

            costs += FormatProbabilityCost(targetStr, relevantStatValue);

            return costs;
        }

        public override List<MapEventBranch> Prepare(GameSession session)
        {
            var res = new List<MapEventBranch>();
            // Only once prepare one effect set, as its team/party bound.
            res.Add(this);
            
            return res;
        }

        public override MapEventData GetResultingAction(GameSession session)
        {
            int relevantStatValue = GetStatValue(session);
            
            float probability = calculateSuccess(relevantStatValue);
            IRandomGenerator rng = new UnityRandomGenerator();

            // Every team member's meta progress rises by one on each roll, whatever the target,
            // and only when a runtime already exists.
            var sr = SessionRuntime.instanceDontCreate;
            if (sr != null)
            {
                foreach (var pc in session.teamMembers)
                {
                    sr.IncreaseCharacterMetaProgress(pc.combatID, 1);
                }
            }

            // A probability of 0.5 becomes 50 for ChancePercent. A null success or failure field
            // yields null.
            if (rng.ChancePercent(Mathf.RoundToInt(probability * 100)))
            {
                return success?.action;
            }
            
            return failure?.action;
        }
        
    }
}
