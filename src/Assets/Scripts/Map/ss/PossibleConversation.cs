/*
 * Holds an XML-set conversation trigger id and its chance, which starts at 30.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace NorviVan
{
    [Serializable]
    public class PossibleConversation
    {
        [XmlAttribute]
        public string trigger;

        [XmlAttribute]
        [DefaultValue(30)]
        public int chance = 30;

    }
}
