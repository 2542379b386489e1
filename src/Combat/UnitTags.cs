/*
 * Tag strings that mark kinds of units, such as inanimate or zombie.
 */
namespace NorviVan {
    public static class UnitTags {

        public const string INANIMATE = "inanimate";
        public const string ZOMBIE = "zombie";
    }
}
