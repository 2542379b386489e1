/*
 * Base for choices decided by a stat check. It scales the check's required and optimal amounts by
 * party size and turns a stat value into a success probability between 0 and 1. It also names that
 * probability from a ladder of wordings for display. Subclasses supply the stat value, and set the
 * scaling mode through Autoscale, which defaults to None.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using static NorviVan.Reward;
using UnityEngine;

namespace NorviVan
{
    [Serializable]
    public class MapStatCheckBranch : MapEventChoice
    {
        public enum DifficultyScaling
        {
            None,
            Team,
            Party,
            Team4
        }

        public StatCheck statCheck;
        public MapEventField success;
        /// <summary>
        /// The outcome actions that subclasses pick after rolling; either one may be null.
        /// </summary>
        public MapEventField failure;

        public override bool HasCosts() => base.HasCosts() || statCheck != null;

        struct ProbabilityNameLevel
        {
            public float v;
            public string name;
        };

        /// <summary>
        /// Thresholds in ascending order: a probability takes the first name whose v is at least
        /// that probability. The last entry is reached only for exactly 1.
        /// </summary>
        static readonly ProbabilityNameLevel[] PROABILITY_NAMES = {
            new ProbabilityNameLevel{v = 0f, name = "Impossible"},
            new ProbabilityNameLevel{v = 0.15f, name = "Nigh impossible"},
            new ProbabilityNameLevel{v = 0.3f, name = "Very unlikely"},
            new ProbabilityNameLevel{v = 0.45f, name = "Unlikely"},
            new ProbabilityNameLevel{v = 0.6f, name = "Even odds"},
            new ProbabilityNameLevel{v = 0.8f, name = "Likely success"},
            new ProbabilityNameLevel{v = 0.9f, name = "Very likely success"},
            new ProbabilityNameLevel{v = 1f, name = "Almost certain success"},
            new ProbabilityNameLevel{v = 1e+6f, name = "Certain success"},
        };
        
        private (long, long) GetScaledDifficulties()
        {
            if (statCheck == null)
            {
                return (0, 0);
            }
            // Reads the global runtime and the profile session, not a session passed in.
            Expression.EvalContext context = SessionRuntime.instance.ExpressionContext;
            GameSession session = Profile.GetSession();
            long minDiff = statCheck.requiredAmount.Int(context);
            long optDiff = statCheck.optimalAmount.Int(context);
            long diffBase = 1;
            long partySize = 1;
            switch (Autoscale)
            {
                case DifficultyScaling.Team: // 4 person party
                    partySize = session.teamMembers.Count;
                    diffBase = 4;
                    break;
                case DifficultyScaling.Party:
                    session.FixupActiveParty();
                    partySize = session.ActivePartyMemberCount();
                    diffBase = 4;
                    break;
                case DifficultyScaling.Team4:
                    // a party of four characters is assumed as base benchmark.
                    partySize = Math.Min(4, session.teamMembers.Count);
                    diffBase = 4;
                    break;
            }

            // Integer scaling by party size over 4: a required amount of 10 with 3 members gives
            // 10*3/4 = 7, truncated. The None mode leaves the amounts unchanged.
            minDiff = minDiff * partySize / diffBase;
            optDiff = optDiff * partySize / diffBase;
            
            // Keeps the optimal amount from falling below the minimum, so the probability's
            // denominator stays at least 1.
            optDiff = Math.Max(minDiff, optDiff);

            return (minDiff, optDiff);
        }

        public float calculateSuccess(int relevantStatValue)
        {
            if (statCheck == null)
            {
                return 1f;
            }

            var (minDiff, optDiff) = GetScaledDifficulties();

            // A linear ramp: a stat one below the minimum gives 0, and a stat at the optimal
            // amount gives 1. With a minimum of 7 and an optimal of 10, a stat of 8 gives
            // (8-7+1)/(10-7+1) = 0.5.
            float probability = Mathf.Clamp((relevantStatValue - minDiff + 1f) / (optDiff - minDiff + 1f), 0, 1);


            return probability;
        }

        public static string GetProbabilityName(float probability)
        {
            // Exactly 1 is reported as certain. A value of 0.95 passes 0.9 and stops at the 1
            // entry.
            if (probability == 1.0f)
            {
                return PROABILITY_NAMES[^1].name;
            }

            if (probability > 0.0f)
            {
                int level = 0;
                for (; level < (PROABILITY_NAMES.Length - 1); ++level)
                {
                    if (probability <= PROABILITY_NAMES[level].v)
                    {
                        break;
                    }
                }

                return PROABILITY_NAMES[level].name;
            }
            else // probability <= 0.0f
            {
                return PROABILITY_NAMES[0].name;
            }
        }
        
        virtual public DifficultyScaling Autoscale => DifficultyScaling.None;

        /// <summary>
        /// Return a string representing the outcome probability and the difficulty rating of the check.
        /// </summary>
        protected string FormatProbabilityCost(string name, int relevantStatValue)
        {
            float probability = calculateSuccess(relevantStatValue);
            string statSID = statCheck.statId;
            // Uses "?" when the stat has no short display name.
            statSID = BaseStats.NAMES.SHORT_DISPLAY_NAMES.GetValueOrDefault(statCheck.statId, "?");

            var (_, optDiff) = GetScaledDifficulties();

            // The link carries the optimal amount after scaling.
            return $"{name} {statSID}:{relevantStatValue} <link=\"Optimal {statSID} {optDiff}\">{GetProbabilityName(probability)}</link>";
        }
        
    }
}
