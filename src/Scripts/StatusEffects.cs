/*
 * Describes one status effect to apply: a name plus an amount expression that XML reads and writes
 * as text through amountString, with DeepCopy and Clone copying the expression too.
 */
using System;
using System.Xml.Serialization;

namespace NorviVan
{
    /// <summary>
    /// Facilitates application of a status effect
    /// </summary>
    public struct StatusEffectApplication : ICloneable
    {
        [XmlAttribute] public string name;
        [XmlAttribute("amount")]
        public string amountString
        { 
            get => amount.ToString(); 
            set => amount = new(value); 
        }
        [XmlIgnore] public Expression amount;

        public StatusEffectApplication DeepCopy()
        {
            return new() { name = name, amount = amount?.Copy() };
        }

        public object Clone()
        {
            return DeepCopy();
        }
    }

}
