/*
 * Character archetypes, each tagged with a localization key.
 */
using UnityEngine;

namespace NorviVan
{
    public enum Archetype
    {
        // current 5 archetypes
        [LocalizationMetadata("archetype:damage_dealer")]
        DamageDealer,
        [LocalizationMetadata("archetype:tank")]
        Tank,
        [LocalizationMetadata("archetype:support")]
        Support,
        [LocalizationMetadata("archetype:tactics")]
        Tactics,
        [LocalizationMetadata("archetype:other")]
        Other,
        /// <summary>
        /// Shares Other's value of 4, the highest member, so it marks the end of the range.
        /// </summary>
        Last = Other,
    }
}
