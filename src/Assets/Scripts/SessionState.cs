/*
 * Holds a stat check whose required and optimal amounts are expressions, stored in XML as
 * attribute strings.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace NorviVan
{
    [Serializable]
    public class StatCheck
    {
        [XmlIgnore]
        public Expression requiredAmount;
        [XmlIgnore]
        public Expression optimalAmount;

        [XmlAttribute("stat")] public string statId;

        /// <summary>
        /// Reading gives null when no expression is set. Writing parses a new Expression.
        /// </summary>
        [XmlAttribute("required")] 
        public string requiredString { get => requiredAmount?.ToString(); set => requiredAmount = new Expression(value); }
        [XmlAttribute("optimal")]
        public string optimalString { get => optimalAmount?.ToString(); set => optimalAmount = new Expression(value); }
    }
}
