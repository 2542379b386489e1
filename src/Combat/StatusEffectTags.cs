/*
 * Tag strings that mark a status effect as a game modifier or a challenge modifier.
 */
namespace NorviVan {
    public static class StatusEffectTags {
        public const string GAME_MODIFIER = "game_modifier";
        public const string CHALLENGE = "challenge_modifier";
    }
}
