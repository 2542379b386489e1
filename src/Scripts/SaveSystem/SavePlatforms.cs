/*
 * Implements the platform interface with no storage and no online services. Every load returns
 * null, SaveData reports false, slot saves are dropped, sign-in fails through its callback, and
 * achievement unlocks are only logged.
 */
using System;
using System.IO;
using static NorviVan.PlatformInterface;

namespace NorviVan
{
    // Временный класс для разработки и билдов нацеленных только на игру вне платформы
    internal class EmptyPlatform : PlatformInterface
    {
        public SigninRequirement signInRequirement => SigninRequirement.None;

        public bool SignedIn => false;

        public bool SigningIn => false;

        public bool OverlayPause => false;

        public void DumpAchievments()
        {
            
        }

        public virtual void ResetAchievments(StatGroup group)
        {

        }

        /// <summary>
        /// Null here matches what DesktopPlatform returns for a missing file.
        /// </summary>
        public BinaryReader LoadData(DataGroup group, long countNeeded = -1)
        {
            return null;
        }

        public BinaryReader LoadSessionBytes(int session)
        {
            return null;
        }

        public bool SaveData(DataGroup group, byte[] data)
        {
            // False tells the caller that nothing was persisted.
            return false;
        }

        public void SaveSessionBytes(int session, byte[] data)
        {
        }

        /// <summary>
        /// The callback, if any, runs synchronously with false, so callers never wait on a sign-in.
        /// </summary>
        public virtual void SignIn(bool force, Action<bool> doneCallback)
        {
            doneCallback?.Invoke(false);
        }

        public virtual void SignOut()
        {
        }

        public virtual void UnlockAchievement(Achievements.AchievementConfig achievment)
        {
            UnityEngine.Debug.Log($"Unlocking achievment '{achievment.id}'");
        }

        public virtual void UpdateAchievmentStat(Achievements.AchievementConfig achievment, int count, bool verbose)
        {
        }

        public virtual void SendStats() 
        {

        }
    }
}
