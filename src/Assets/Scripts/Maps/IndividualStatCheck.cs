/*
 * Runs a stat check separately for each character. Prepare clones the branch once per character in
 * the target group, binds the clone to that character and puts the character's name in front of
 * its log entry. Each clone then shows its own odds and rolls its own outcome. It stores the
 * character as the event context's last character and sends the result as an event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Debug = UnityEngine.Debug;
using static NorviVan.Reward;
using UnityEngine;

namespace NorviVan
{
    [Serializable]
    public class IndividualStatCheck : MapStatCheckBranch
    {
        /// <summary>
        /// Set only on clones made by Prepare. On the template it stays null, so the template
        /// returns no action and shows only the base costs.
        /// </summary>
        [XmlIgnore]
        private PlayerCharacter pc;

        [DefaultValue(RewardTarget.Default)]
        public RewardTarget target;

        /// <summary>
        /// A bound character counts as a cost, so the character's name is shown even when there is
        /// no stat check.
        /// </summary>
        public override bool HasCosts() => base.HasCosts() || pc != null;

        public override string FormatCosts(GameSession gameSession)
        {
            string costs = base.FormatCosts(gameSession);

            if (pc == null)
            {
                return costs;
            }

            if (costs != "")
            {
                costs += " ";
            }

            CombatUnitConfig unitConfig = (SingletonTemplate<GameData>.instance.combatData).units.ItemById(pc.combatID);

            if (statCheck != null)
            {
                int relevantStatValue = pc.stats.GetStatValue(statCheck.statId);

                costs += FormatProbabilityCost(unitConfig?.NameWithFallback, relevantStatValue);
            }
            else
            {
                costs += unitConfig?.NameWithFallback;
            }



            return costs;
        }
        
        public override List<MapEventBranch> Prepare(GameSession session)
        {
            var res = new List<MapEventBranch>();
            
            // For each character generate one effects set.
            foreach ( var pc in GameSessionActions.GetPlayerCharacterGroup(session, target, RewardTarget.Party, null, true))
            {
                // MemberwiseClone is shallow, so clones share statCheck, success, failure and
                // choices with the template; only pc and logEntry are replaced on each clone.
                IndividualStatCheck newCheck = (IndividualStatCheck)this.MemberwiseClone();
                newCheck.pc = pc;
                if (!string.IsNullOrEmpty(newCheck.logEntry))
                {
                    // A null units table or a null name falls back to the combat id.
                    string pcName = (SingletonTemplate<GameData>.instance.combatData.units?.ItemById(pc.combatID).NameWithFallback) ?? pc.combatID;
                    newCheck.logEntry = pcName +": " + newCheck.logEntry;
                }
                
                 res.Add(newCheck);
            }
            
            return res;
        }


        public override MapEventData GetResultingAction(GameSession session)
        {
            IRandomGenerator rng = new UnityRandomGenerator();
            if (pc == null)
            {
                return null;
            }
            
            session.eventContext.lastCharacter = pc.combatID;

            // Without a stat check the outcome is success, with no roll, no meta progress and no
            // event.
            float probability = 1.0f;
            bool isSuccess = true;

            if (statCheck != null)
            {
                int relevantStatValue = pc.stats.GetStatValue(statCheck.statId);
                probability = calculateSuccess(relevantStatValue);
                // The clamped probability is turned into a whole percent, so 0.666 rolls at 67.
                isSuccess = rng.ChancePercent(Mathf.RoundToInt(probability * 100));

                var sr = SessionRuntime.instanceDontCreate;
                if (sr != null && statCheck != null)
                {
                    sr.IncreaseCharacterMetaProgress(pc.combatID, 1);
                }

                var statCheckEvent = new IndividualStatCheckEvent()
                {
                    target = pc,
                    success = isSuccess,
                };
                if (sr != null)
                {
                    sr.events.SendEvent(null, statCheckEvent);
                }
            }

            MapEventField field = isSuccess ? success : failure;

            if (field == null)
            {
                return null;
            }
            
            return field.action;
        }
        
    }
}
