/*
 * Maps the game's achievement types to the Steam-side settings used when unlocking achievements
 * and writing stats. A single shared DEFAULT instance is filled in the static constructor.
 * Assigning achievmentList rebuilds the achievments dictionary keyed by type. STAT_VALUES receives
 * the stat ids with a starting value of 0. Each SteamAchievmentConfig derives its Steam API names
 * from an AchievementConfig's id unless an override string is set.
 */
using System.Collections.Generic;
using NorviVan.Achievements;

namespace NorviVan {
	public class SteamConfig {
		/// <summary>
		/// The field initializer runs before the static constructor body, so the constructor can
		/// fill this instance in place. Every reader of DEFAULT shares the same mutable object.
		/// </summary>
		public static readonly SteamConfig DEFAULT = new SteamConfig();
		static SteamConfig() {
			// This goes through the write-only setter, which clears and rebuilds achievments. A
			// duplicate type here would make Dictionary.Add throw inside the static constructor.
			// No entry sets an override or ignore, so every name comes from the "ach_" and
			// "astat_" prefixes.
			DEFAULT.achievmentList = new SteamConfig.SteamAchievmentConfig[] {
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Houndwalker            },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Mutantmother           },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Legion                 },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Silhouette             },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.StoriesFromTheOutbreak },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.HalfCountryHere        },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.LeaveNoOneBehind       },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.PutVejini              },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.TheFullStory           },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Challenge1             },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Challenge2             },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Challenge3             },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Challenge4             },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Challenge5             },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.DecisivePumeling       },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.HeRemainedUnbroken     },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.GunFightsAndExplosions },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.NoPlan                 },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.LifeOfHelpingOthers    },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.DontLoseYourHead       },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.LookUponMyArt          },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.FeelingAlive           },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Nyoom                  },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.MothersSmile           },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.DeepRoar               },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.TheNewLandUnderGod     },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Heartbreak             },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.NeverGiveUp            },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Eternity               },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Grindset               },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.FinalForm              },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.UnityForPiece          },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Gallows                },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.BrilliantLeader        },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.ForbiddenCorners       },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Entertainer            },
				new SteamConfig.SteamAchievmentConfig() { type = AchieveType.Abomination            },
			};

			// Only achievements backed by a stat need a key here. Each key must equal what
			// StatAPIId returns; for example, an achievement whose id is put_vejini maps to
			// "astat_put_vejini". The zeros are the starting values that the platform copies into
			// its cache.
			DEFAULT.STAT_VALUES = new Dictionary<string, int>() {
				{ "astat_put_vejini", 0 },
				{ "astat_the_full_story", 0 },
				{ "astat_decisive_pumeling", 0 },
				{ "astat_gunfights_and_explosions", 0 },
				{ "astat_no_plan", 0 },
				{ "astat_life_of_helping_others", 0 },
				{ "astat_feeling_alive", 0 },
				{ "astat_mothers_smile", 0 },
			};
		}

		/// <summary>
		/// Maps stat id to initial value. Instances other than DEFAULT start empty.
		/// </summary>
		public Dictionary<string, int> STAT_VALUES = new Dictionary<string, int>();

		/// <summary>
		/// Looked up by achievement type. It is filled only through achievmentList.
		/// </summary>
		public Dictionary<AchieveType,SteamAchievmentConfig> achievments = new Dictionary<AchieveType,SteamAchievmentConfig>();
		/// <summary>
		/// Assigning replaces the whole map rather than merging into it. A null array throws in the
		/// foreach.
		/// </summary>
		public SteamConfig.SteamAchievmentConfig[] achievmentList {
			set {
				this.achievments.Clear();
				foreach (SteamAchievmentConfig c in value) {
					this.achievments.Add(c.type, c);
				}
			}
		}

		/// <summary>
		/// Holds the Steam settings for one achievement. When ignore is true, the platform skips
		/// unlocking, dumping and clearing that achievement.
		/// </summary>
		public class SteamAchievmentConfig {
			public AchieveType type;
			/// <summary>
			/// Only null falls back to the derived name, because ?? does not treat an empty string
			/// as missing.
			/// </summary>
			public string steamApiNameOverride;
			public string statApiIdOverride;
			public bool ignore;

			/// <summary>
			/// The + binds tighter than ??, so with id "foo" and no override the result is
			/// "ach_foo".
			/// </summary>
			public string APIName(AchievementConfig baseConfig) {
				return this.steamApiNameOverride ?? "ach_" + baseConfig.id;
			}
			
			/// <summary>
			/// Works the same way with the "astat_" prefix; for example, id "foo" gives
			/// "astat_foo".
			/// </summary>
			public string StatAPIId(AchievementConfig baseConfig) {
				return this.statApiIdOverride ?? "astat_" + baseConfig.id;
			}
		}
	}
}
