/*
 * Map event holding weighted outcomes, stored under the XML name RandomizedEvent. It exposes their
 * probabilities in outcome order and their actions as nested events.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using JetBrains.Annotations;

namespace NorviVan
{
    [Serializable]
    [XmlType("RandomizedEvent")]
    public class RandomizedMapEvent : MapEventData
    {
        [XmlElement("outcome")]
        public RandomEventChance[] outcomes;


        public int[] GetEventProbabilities()
        {
            // Index i matches outcomes[i], so an index picked by weight from this array selects
            // that outcome.
            int[] res = new int[outcomes.Length];
            for (int i = 0; i< outcomes.Length; ++i)
            {
                res[i] = outcomes[i].probability;
            }

            return res;
        }

        public override List<MapEventData> GetNestedEvents()
        {
            List<MapEventData> actions = new List<MapEventData>();
            foreach (var outcome in outcomes)
            {
                actions.Add(outcome.action);
            }

            return actions;
        }
    }


}
