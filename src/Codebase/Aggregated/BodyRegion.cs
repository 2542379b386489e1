/*
 * Lists body regions; every member is marked obsolete, and each message names its replacement
 * value.
 */
using Blackjack;

namespace NorviVan
{
    [Documentable("Game")]
    public enum BodyRegion
    {
        [System.Obsolete("use FULL")]
        Base,
        [System.Obsolete("use FULL")]
        Weapon,
        [System.Obsolete("use TOP")]
        Head,
        [System.Obsolete("use MIDDLE")]
        Middle,
    }
}
