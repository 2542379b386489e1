/*
 * Ability identifiers used across combat code, written in the dotted "cw." form.
 */
namespace NorviVan {
    public static class CommonAbilityIDs {
        public const string WALK_FORWARD = "cw.walk_forward";
        public const string PLAYER_SUMMON = "cw.summon_team_preview";
        public const string PLAGUE_POISON = "cw.plague.poison"; // for events
    }

}
