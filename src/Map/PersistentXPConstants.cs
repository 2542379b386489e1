/*
 * XP amounts for map activities. REACH_END is 0, so it adds no XP wherever it is used.
 */
namespace NorviVan {
    public static class PersistentXPConstants {
        public const int MEET = 3;
        public const int COMBAT = 1;
        public const int SKILL_CHECK = 1;
        public const int SUCCESSFUL_INDIVIDUAL_SKILLCHECK = 3;

        public const int GET_ON_FERRY = 10;
        public const int REACH_END = 0;
    }
}
