/*
 * Holds string constants for character IDs, so code refers to each character through a named
 * constant rather than repeating the literal. Every value begins with the same prefix. FISTS is
 * kept apart from the main character list.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Blackjack;

namespace NorviVan
{
    /// <summary>
    /// Character ID Reference
    /// </summary>
    [Documentable("Characters")] public static class CharacterIDs
    {
        // === ↓ CHARACTERS ↓ ===
        public const string BASEBALL_BAT = "cw.char_bat";
        public const string CHAINSAW = "cw.char_chainsaw";
        public const string RIFLE = "cw.char_rifle";
        public const string PISTOL = "cw.char_pistol";
        public const string AXE = "cw.axe_person";
        public const string RIOT_SHIELD = "cw.char_riot_shield";
        public const string SHOVEL = "cw.char_shovel";
        public const string TIRE_IRON = "cw.char_tire_iron";
        public const string POISON = "cw.char_poison";
        public const string KATANA = "cw.katana";
        public const string DOCTOR = "cw.doctor";
        public const string STUDENT = "cw.char_student";

        public const string FISTS = "cw.char_status_effect_fists";
        // =====================
    }
}
