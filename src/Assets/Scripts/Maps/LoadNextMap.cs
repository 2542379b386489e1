/*
 * Map event naming the exit through which the next map is loaded; the default is -1.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace NorviVan
{
    [Serializable]
    public class LoadNextMap : MapEventData
    {
        [XmlAttribute]
        [DefaultValue(-1)]
        public int exitNumber = -1;
    }
}
