/*
 * Platform contract covering account sign-in with a completion callback, achievement unlocks and
 * stat updates, and byte-array save and load by data group or session number.
 * IPlatformWithRemoteSaves adds remote save slots, and its operations report results through
 * callbacks.
 */
using NorviVan.Achievements;
using System;
using System.IO;
using UnityEngine;

namespace NorviVan {
    public interface PlatformInterface {

        public enum SigninRequirement {
            Required, // wait for it before playing, no local access to account if failure
            Optional,
            None, // for local builds, no account at all
        }
        public enum StatGroup {
            Stats, Achievments, All,
        }
        public enum DataGroup {
            Session, // Current session data, for the auto save
            Settings
        }

        PlatformInterface.SigninRequirement signInRequirement { get; }

        void SignIn(bool force, Action<bool> doneCallback);
        void SignOut();

        bool SignedIn { get; }
        bool SigningIn { get; }

        void UnlockAchievement(AchievementConfig achievement);

        void UpdateAchievmentStat(AchievementConfig achievement, int count, bool verbose);

        void SendStats();

        void DumpAchievments();

        void ResetAchievments(StatGroup group);

        /// <summary>
        /// SaveData reports success as a bool, whereas SaveSessionBytes returns nothing.
        /// </summary>
        bool SaveData(DataGroup group, byte[] data);

        BinaryReader LoadData(DataGroup group, long countNeeded = -1);

        BinaryReader LoadSessionBytes(int session);
        void SaveSessionBytes(int session, byte[] data);

        bool OverlayPause { get; }
    }
    public interface IPlatformWithRemoteSaves : PlatformInterface {
        bool RemoteAvailable();

        void GetSaveDescriptions(Action<SaveDescription[]> doneCB);

        /// <summary>
        /// coverImage is optional and defaults to null. Success is reported through doneCB rather
        /// than a return value.
        /// </summary>
        void SaveToSlot(int index, SaveDescription description, byte[] data, Action<bool> doneCB, Texture2D coverImage = null);
        void LoadFromRemote(int index, Action<bool, byte[]> doneCB);
    }

}
