/*
 * Map event naming another event by refID, with no behaviour of its own.
 */
using System.Xml.Serialization;

namespace NorviVan
{
    public class MapStopEvent : MapEventData
    {
        [XmlAttribute]
        public string refID;
    }
}
