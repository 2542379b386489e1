/*
 * Wraps the action taken for one outcome of a stat check.
 */
using System;
using System.Xml.Serialization;

namespace NorviVan
{
    [Serializable]
    public class MapEventField
    {
        public MapEventData action;
    }
}
