/*
 * Connects the game's achievement and stat calls to the Steamworks API. The constructor starts
 * Steam, and only on success does Init register the overlay and user-stats callbacks, seed a local
 * stat cache from SteamConfig.DEFAULT and request the current stats. Unlocks are stored at once.
 * Stat changes only set haveStatChanges and are written when SendStats runs. Dump and reset walk
 * the tracker's achievement list and map each entry through the config's API names.
 */
using UnityEngine;
using static NorviVan.PlatformInterface;
using NorviVan.Achievements;
using Steamworks;
using System.Collections.Generic;


namespace NorviVan {
	public class SteamPlatform : DesktopPlatform {

		/// <summary>
		/// Assigned only in Init, so it stays null when Steam fails to start.
		/// </summary>
		protected Callback<GameOverlayActivated_t> m_GameOverlayActivated;
		private bool overlayOpened = false;
		/// <summary>
		/// True only while Steam is initialized and the last overlay callback reported the overlay
		/// as active.
		/// </summary>
		public override bool OverlayPause {
			get {
				return SteamManager.Initialized && overlayOpened;
			}
		}

		
		protected Callback<UserStatsReceived_t> m_UserStatReceived;
		private bool m_bRequestedStats;
		private bool m_bUserStatsReceived;


		/// <summary>
		/// Set by UpdateAchievmentStat and cleared by SendStats, so several stat changes share one
		/// StoreStats call.
		/// </summary>
		private bool haveStatChanges = false;
		private float tLastStatUpdate = 0;
		private const float STAT_UPDATE_INTERVAL = 60;
		private SteamConfig steamConfig = SteamConfig.DEFAULT;

		/// <summary>
		/// Keyed by Steam stat id. Keys come only from the config, so UpdateAchievmentStat rejects
		/// any stat id that was not seeded here.
		/// </summary>
		private Dictionary<string,int> INT_STAT_VALUES = new Dictionary<string, int>();

		/// <summary>
		/// Init runs only when SteamAPI.Init succeeds and SteamManager reports initialized.
		/// Otherwise the failure is only logged, no callbacks exist, and the stat cache stays
		/// empty.
		/// </summary>
		public SteamPlatform() : base(null) {
			Debug.Log("Initializing steam");
			if (SteamAPI.Init()) {
				if (SteamManager.Initialized) {
					Debug.Log("Steam API initialized");
					this.Init();
				} else {
					Debug.Log("Failed To Initialize Steam API");
				}
			} else {
				Debug.Log("Failed To Load Steam API");
			}
		}

		private void Init() {
			this.m_bUserStatsReceived = false;

			// The callback is registered before RequestCurrentStats so that the reply is caught.
			this.m_UserStatReceived = Callback<UserStatsReceived_t>.Create(this.OnStatReceived);
			
			// Copies the config's keys and starting values, so the local cache begins with the
			// same ids as the config.
			foreach (var kv in this.steamConfig.STAT_VALUES) {
				this.INT_STAT_VALUES.Add(kv.Key, kv.Value);
			}
			this.m_bRequestedStats = SteamUserStats.RequestCurrentStats();

			this.m_GameOverlayActivated = Callback<GameOverlayActivated_t>.Create(this.OnOverlayActivated);
		}

		private void OnOverlayActivated(GameOverlayActivated_t pCallback) {
			// A nonzero m_bActive means the overlay opened; zero means it closed.
			this.overlayOpened = pCallback.m_bActive > 0;
		}

		private void OnStatReceived(UserStatsReceived_t pCallback) {
			this.m_bUserStatsReceived = true;

			// The keys are copied first, because assigning into the dictionary while enumerating
			// its Keys throws InvalidOperationException.
			List<string> keys = new List<string>();
			foreach (string key in this.INT_STAT_VALUES.Keys) {
				keys.Add(key);
			}
			foreach (string key in keys) {
				int val = 0;
				if (SteamUserStats.GetStat(key, out val)) {
					// The Steam value is added to the cached one, not assigned. With a seed of 0,
					// the first callback yields the Steam value. A later callback, such as the one
					// requested by ResetAchievments, adds onto that sum. If GetStat fails, the
					// cached value is left unchanged.
					this.INT_STAT_VALUES[key] += val;
				}
			}
		}
		
		public override void UnlockAchievement(AchievementConfig achievement) {
			if (!SteamManager.Initialized) return;

			// An unconfigured type yields null, which is logged and skipped. An ignored entry is
			// also skipped before any Steam call.
			var steamAchievement = this.steamConfig.achievments.GetValueOrDefault(achievement.type);
			if (steamAchievement == null) {
				Debug.LogWarning("Steam achievment '"+achievement.id+"' not configured");
				return;
			}
			if (steamAchievement.ignore) {
				Debug.Log("Unlock achievment "+achievement.id+", ignored in Steam");
				return;
			}
			string apiName = steamAchievement.APIName(achievement);

			// StoreStats runs right after a successful set, so unlocks bypass the batching that
			// stats use.
			if (SteamUserStats.SetAchievement(apiName)) {
				Debug.Log("Unlocked Steam achievement: "+apiName);
				SteamUserStats.StoreStats();

			} else {
				Debug.LogWarning("Failed to unlock Steam achievement: "+apiName);
			}
		}

		
		/// <summary>
		/// Sends count only when it differs from the cached value. The cache itself is not written
		/// here, so later calls still compare against the value last received from Steam.
		/// </summary>
		public override void UpdateAchievmentStat(AchievementConfig achievement, int count, bool verbose) {
			var steamAchievement = this.steamConfig.achievments.GetValueOrDefault(achievement.type);
			// A max of zero or below is rejected, because the progress indicator needs a positive
			// total.
			if (steamAchievement == null || achievement.max <= 0) {
				Debug.LogWarning($"Bad achievment stat config for '{achievement.type}'");
				return;
			}

			string idName = steamAchievement.StatAPIId(achievement);
			int currentVal = 0;
			// The stat id must be one of the keys seeded from the config; any other id is logged
			// and ignored.
			if (!this.INT_STAT_VALUES.TryGetValue(idName, out currentVal)) {
				Debug.LogWarning($"Bad achievment stat config2 for '{achievement.type}'");
				return;
			}

			if (currentVal != count) {
				if (verbose) Debug.Log($"Increase achievment stat {achievement.type}");
				SteamUserStats.SetStat(idName, count);
				this.haveStatChanges = true;

				// For example, with max 10, a cached value of 3 and a count of 4, Steam shows
				// progress 4 of 10. No progress popup appears when the cached value has already
				// reached max.
				if (verbose && currentVal < achievement.max) {
					SteamUserStats.IndicateAchievementProgress(steamAchievement.APIName(achievement), (uint)count, (uint)achievement.max);
				}
			}
		}

		/// <summary>
		/// Writes batched stat changes. Until this is called, SetStat calls are not stored.
		/// </summary>
		public override void SendStats() {
			if (!SteamManager.Initialized) return;
			
			if (this.haveStatChanges) {
				SteamUserStats.StoreStats();
				this.haveStatChanges = false;
			}
		}

		public override void DumpAchievments() {
			foreach (AchievementConfig achievement in AchievementTracker.CONFIG.achievements) {
				// Uses the indexer, so a type missing from the config throws KeyNotFoundException
				// here rather than being skipped.
				var steamAchievement = this.steamConfig.achievments[achievement.type];
				if (steamAchievement.ignore) continue;

				string apiName = steamAchievement.APIName(achievement);
				bool achieved;
				if (!SteamUserStats.GetAchievement(apiName, out achieved)) {
					Debug.LogWarning("Failed to query achievment '"+apiName+"'");
				}
				Debug.Log($"{apiName}: {achieved}");
			}
		}

		/// <summary>
		/// Achievments clears only configured, non-ignored achievements and then stores. Stats
		/// resets the stats but keeps achievements. All resets both. Each path then re-requests the
		/// stats, which fires OnStatReceived again.
		/// </summary>
		public override void ResetAchievments(PlatformInterface.StatGroup group) {
			if (group == PlatformInterface.StatGroup.Achievments) {
				foreach (AchievementConfig achievement in AchievementTracker.CONFIG.achievements) {
					var steamAchievement = this.steamConfig.achievments[achievement.type];
					if (steamAchievement.ignore) continue;

					SteamUserStats.ClearAchievement(steamAchievement.APIName(achievement));
				}

				SteamUserStats.StoreStats();
			} else if (group == PlatformInterface.StatGroup.Stats) {
				SteamUserStats.ResetAllStats(false);
			} else if (group == PlatformInterface.StatGroup.All) {
				SteamUserStats.ResetAllStats(true);
			}
			
			this.m_bRequestedStats = SteamUserStats.RequestCurrentStats();
		}
	}
}
