/*
 * Describes a resource change and formats it against the session's current amount.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace NorviVan
{
    [Serializable]
    public class ResourceRecord
    {
        [XmlAttribute]
        public string resource;

        [XmlAttribute]
        [DefaultValue(0)]
        public int amount;

        [XmlAttribute]
        [DefaultValue(false)]
        public bool all;

        [XmlAttribute]
        [DefaultValue(-1)]
        public int minAmount = -1;

        public string GetFormattedOutput(GameSession session)
        {
            int available = session.resources.GetResourceValue(resource);
            int change = amount;
            if (all)
            {
                // With all set, the whole available amount is taken, or minAmount when that is
                // larger: 3 available with minAmount 5 shows -5.
                change = -available;
                if (minAmount >= 0)
                {
                    change = -Math.Max(minAmount, available);
                }
            }
            else if (amount < 0 && minAmount >= 0 && available < -amount)
            {
                // A loss larger than the available amount shows the available amount, or minAmount
                // if larger: amount -10, available 4 and minAmount 2 show -4.
                change = -Math.Max(minAmount, available);
            }

            return $"{change} {resource}";
        }
    }
}
