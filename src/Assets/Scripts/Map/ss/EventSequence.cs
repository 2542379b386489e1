/*
 * Groups map events into a sequence, stored under the XML name "sequence", and exposes the steps
 * as its nested events.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    [XmlType("sequence")]
    public class EventSequence : MapEventData
    {
        
        [SerializeReference]
        public MapEventData[] steps = new MapEventData[0];

        public override List<MapEventData> GetNestedEvents()
        {
            // Builds a new list, so changing the result leaves steps untouched.
            return new List<MapEventData>(steps);
        }
    }


}
