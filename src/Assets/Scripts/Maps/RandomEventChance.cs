/*
 * A choice used as a randomized outcome, with a probability weight that starts at 50.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace NorviVan
{
    [Serializable]
    public class RandomEventChance : MapEventChoice
    {

        [XmlAttribute]
        [DefaultValue(50)]
        public int probability = 50;
        
        
    }


}
