/*
 * Status identifiers, mostly under a dotted "cw." prefix. BLEED, POISON and RENEW have no prefix,
 * so a filter on "cw." will not match those three.
 */
namespace NorviVan {

    public static class StatusIDs {

        public const string FOCUS_TOTAL = "cw.focus_total";
        public const string FOCUS_ACTIVATED = "cw.focus_activated";

        public const string ENEMIES_TARGETING = "cw.enemies_targeting";
        public const string FRIENDLY_TARGETING = "cw.friendly_targeting";
        public const string PROTECTION = "cw.protection";

        public const string BLEED = "bleed";
        public const string POISON = "poison";

        public const string GUARD = "cw.guard";
        public const string GUARDED = "cw.guarded";
        public const string EXPOSED = "cw.exposed";

        /// <summary>
        /// IMMUNITY and IMMUNITY_TOTAL hold parry effect keys, so the constant names differ from
        /// the stored strings. Search by the string value when tracing saved or configured data.
        /// </summary>
        public const string IMMUNITY = "cw.parry_effect";
        public const string IMMUNITY_TOTAL = "cw.parry_effect_total";

        public const string UNPHASED = "cw.unphased";
        public const string VULNERABLE = "cw.vulnerable";

        public const string RENEW = "renew";
        public const string SURRENDER = "cw.surrender";

        public const string PLAGUE_EFFECT = "cw.plague_effect"; // Stuff that apply effects when plague has reached certain limits
        public const string NEWGAME_PLUS = "cw.newgame_plus";
    }
}
