// Stand-in for Steamworks.NET and its SteamManager: a plain platform service whose stats and achievements are held in memory for the run; callbacks run on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Steamworks
{
	public struct UserStatsReceived_t { public ulong m_nGameID; public int m_eResult; }
	public struct GameOverlayActivated_t { public byte m_bActive; }

	public static class SteamAPI
	{
		static readonly List<Action> pending = new List<Action>();
		static bool hooked;
		public static bool Init() => SteamManager.Initialized = true;
		/// <summary>Runs the callbacks that are due.</summary>
		public static void RunCallbacks() { var due = pending.ToArray(); pending.Clear(); foreach (var a in due) a(); }
		internal static void Post(Action a)
		{
			if (!hooked) { hooked = true; FrameLoop.Updated += RunCallbacks; }
			pending.Add(a);
		}
	}

	public class Callback<T>
	{
		internal static readonly List<Callback<T>> registered = new List<Callback<T>>();
		readonly Action<T> handler;
		Callback(Action<T> handler) => this.handler = handler;
		public static Callback<T> Create(Action<T> func) { var c = new Callback<T>(func); registered.Add(c); return c; }
		internal static void Raise(T data) => SteamAPI.Post(() => { foreach (var c in registered.ToArray()) c.handler(data); });
	}

	public static class SteamUserStats
	{
		/// <summary>What the service holds: stats by name, achievements by API name (true when achieved).</summary>
		public static readonly Dictionary<string, int> stats = new Dictionary<string, int>();
		public static readonly Dictionary<string, bool> achievements = new Dictionary<string, bool>();
		public static int storeCount { get; private set; }
		public static bool RequestCurrentStats()
		{
			if (!SteamManager.Initialized) return false;
			// The posted result carries a zero game id and a zero result code, whereas Steam fills
			// in the game's id and a result code, with 1 meaning success.
			Callback<UserStatsReceived_t>.Raise(new UserStatsReceived_t());
			return true;
		}
		public static bool GetStat(string name, out int data) => stats.TryGetValue(name, out data);
		public static bool SetStat(string name, int data) { stats[name] = data; return true; }
		public static bool GetAchievement(string name, out bool achieved) { achieved = achievements.TryGetValue(name, out var a) && a; return SteamManager.Initialized; }
		public static bool SetAchievement(string name) { if (!SteamManager.Initialized) return false; achievements[name] = true; return true; }
		public static bool ClearAchievement(string name) { achievements[name] = false; return true; }
		public static bool IndicateAchievementProgress(string name, uint current, uint max) => SteamManager.Initialized;
		public static bool StoreStats() { storeCount++; return SteamManager.Initialized; }
		public static bool ResetAllStats(bool achievementsToo)
		{
			stats.Clear();
			if (achievementsToo) achievements.Clear();
			return true;
		}
	}

	public class SteamManager : MonoBehaviour
	{
		public static bool Initialized { get; internal set; }
	}
}
