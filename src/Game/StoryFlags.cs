/*
 * Central string keys for story flags: a few named constants plus KNOWN_FLAGS, a set for checking
 * whether a bool flag name is listed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorviVan
{
	public static class StoryFlags
    {
        /// <summary>
        /// SURVIVORS_SAVED and JOINED_UFP are repeated as literals in KNOWN_FLAGS, so renaming
        /// either constant means editing the set as well.
        /// </summary>
        public const string SURVIVORS_SAVED     = "cw.survivors_saved";
        /// <summary>
        /// Prefix for per-survivor keys, which are built by appending to it; none of those full
        /// keys appear in KNOWN_FLAGS.
        /// </summary>
        public const string SURVIVOR_SAVED_PREFIX = "cw.survivor_saved.";

        // UFP membership flag
        public const string JOINED_UFP = "JoinedUFP";

        /// <summary>
        /// Authoritative list of every StoryFlags BOOL flag string.
        /// </summary>
        public static readonly HashSet<string> KNOWN_FLAGS = new HashSet<string>
        {
            "cw.survivors_saved",
            "cw.first_boss_just_beat",
            "infamy",
            "morality",
            "murder",
            "temp_branch",
            "temp_branch2",
            "temp_branch3",
            "JoinedUFP",
            "cw.ufp_reputation",
            "cw.ufp_active",
            "cw.ufp_main_finished",
            "cw.ufp_exile",
            "cw.ufp_sabotage",
            "cw.exiled_jaunzems",
            "cw.the_delivery",
            "cw.sabotage_underway",
            "cw.caught_sabotage",
            "cw.sabotage_ready",
            "cw.joined_kris",
            "cw.kris_q_abandoned",
            "Withdrawal",
            "cw.abomination_damage",
        };
    }
}
