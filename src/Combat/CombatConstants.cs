/*
 * Combat tuning numbers and the string keys that abilities carry as tags. Every value is a
 * compile-time const, so C# copies it into each assembly that uses it, and a change only takes
 * effect once those assemblies are rebuilt.
 */
using UnityEngine;

namespace NorviVan {
    public static class CombatConstants {

        public const int FOCUS_BAR_SIZE = 4;
        public const int PROTECTION_PER_ARMOR = 5;
        public const int AVERAGE_AGILITY = 5;
        public const int MAX_ABILITIES = 5;
        public const int HEALTH_PER_TGH = 10;

        public const int COMBAT_POSITIONS = 4;

        public const string NO_CODEX = "NoCodex";
        public const string INCLUDE_CODEX = "IncludeCodexOverride";

        /// <summary>
        /// Tag strings mix PascalCase and snake_case. Ordinary C# string equality is
        /// case-sensitive, so a tag has to be spelled exactly as written here to match.
        /// </summary>
        public static class AbilityTags {
            public const string HELPER = "Helper";
            public const string INTERRUPTABLE = "interruptable";
            public const string UNSHIFTABLE = "unshiftable";
            public const string MELEE = "Melee";
            public const string NO_MOVING = "NoMoving";
            public const string MOVE_FIELD_CENTER = "MoveToFieldCenter";
            public const string MOVE_TARGET_SIDE_CENTER = "MoveToTargetSideCenter";
            public const string MOVE_BETWEEN_TARGETS = "MoveBetweenTargets";
            public const string NO_ZOOM = "NoZoom";
            public const string NO_BLOOD = "NoBlood";
            public const string NO_FOCUS_DMG_BOOST = "no_focus_dmg_boost";
            public const string NO_AGILITY = "NoAgility";
            public const string IGNORE_GUARD = "ignore_guard";
            public const string REDIRECTED_DAMAGE = "redirected_damage";
            public const string DETACH = "detach";
            public const string DECAPITATION = "decapitation";
        }
    }
}
