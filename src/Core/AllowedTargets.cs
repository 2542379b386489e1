/*
 * Flags naming which combatants an effect may target. Combined members are sums of distinct bits,
 * so they equal bitwise ORs.
 */
using Blackjack;

namespace NorviVan {
    [System.Flags][Documentable("Glitch System")]
    public enum AllowedTargets
    {
        Default = 0,
        Self = 1 << 0,
        Allies = 1 << 1,
        Friendly = Self + Allies,
        Enemy = 1 << 2,

        /// <summary>
        /// All is 7 and NotSelf is 6.
        /// </summary>
        All = Allies + Self + Enemy,
        NotSelf = Enemy + Allies,

        EnemyFrontRow = 1 << 3,
        EnemyBackRow = 1 << 4,

        InFront = 1 << 5,
        InFrontFriendly = InFront + Friendly
    }
}
