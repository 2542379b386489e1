/*
 * Runs saves as coroutines on a persistent singleton. Each save is announced through one shared
 * SavingNotification, scene listeners are asked to sync the active slot, and then Profile.Save is
 * called. The saveInProgress flag makes a call that arrives during a save wait for it rather than
 * save again. An optional autosave loop repeats this every AUTOSAVE_PERIOD seconds of real time,
 * and quitting is held back until one forced save has finished.
 */
using System;
using System.Collections;
using UnityEngine;

namespace NorviVan
{
    // Класс вызывающий все операции связанные с сохранением
    internal class SaveProcessor : PersistentSingleton<SaveProcessor>
    {
        public class SavingNotification
        {
            public bool start = false;
        }

        public struct SyncSaveRequest
        {
            public SaveSlot saveSlot;
        }

        private const float AUTOSAVE_PERIOD = 360f;
        private double lastAutoSave = -1;
        private SavingNotification notification = new SavingNotification();

        private LogBackup logBackup;
        
        private bool saveInProgress = false;
        private bool onQuitSaveDone = false;

        private Coroutine autosaveRoutine = null;

        protected override void Awake()
        {
            base.Awake();
            Application.wantsToQuit += WantsToQuit;
            logBackup = new LogBackup();
        }

        /// <summary>
        /// The done callback always receives true. It fires before the closing notification, which
        /// follows 0.4 s later.
        /// </summary>
        public IEnumerator SaveCoroutine(bool force, Action<bool> done, bool urgent = false)
        {
            if (saveInProgress) //ok we already saving it!
            {
                yield return new WaitWhile(() => saveInProgress);
                done?.Invoke(true);
                yield break;
            }

            notification.start = true;
            ObserverEngineG.SendEvent<SavingNotification>(this, notification);
            // urgent skips only this delay, and RunSave never passes it.
            if (!urgent)
                yield return new WaitForSecondsRealtime(0.5f); // delay so we don't flood with saving notifications
            saveInProgress = true;

            
            var profile = Profile.getInstance();
            var slot = Profile.GetData().activeSlot;
            if (slot != null)
            {
                // Sent before Profile.Save, and only when a slot is active.
                var req = new SyncSaveRequest
                {
                    saveSlot = slot
                };
                ObserverEngineScene.SendEvent(null, req);
            }
            
            
            profile.Save(force);
            // A save from any caller restarts the autosave clock through lastAutoSave.
            lastAutoSave = Time.realtimeSinceStartupAsDouble;
            saveInProgress = false;
            
            done?.Invoke(true);
            yield return new WaitForSecondsRealtime(0.4f);

            notification.start = false;
            ObserverEngineG.SendEvent<SavingNotification>(this, notification);
        }

        /// <summary>
        /// With -1, a later AutoSave start skips its catch-up wait and goes straight to the fixed
        /// period.
        /// </summary>
        public void ResetAutoSaveTimer() => lastAutoSave = -1;

        private IEnumerator AutoSave()
        {
            if (lastAutoSave > 0)
            {
                var timeSinceSave = Time.realtimeSinceStartupAsDouble - lastAutoSave;
                // Waits out the rest of the period plus one second. A save 100 s ago gives 1 + 260
                // = 261 s, and one 400 s ago gives 1 s.
                var timeout = (float)(1 + Math.Max(0.0, AUTOSAVE_PERIOD - timeSinceSave));
                yield return new WaitForSecondsRealtime(timeout);
                yield return StartCoroutine(instance.SaveCoroutine(false, null));
            }
            
            var savePeriod = new WaitForSecondsRealtime(AUTOSAVE_PERIOD);
            while (true)
            {
                yield return savePeriod;
                yield return StartCoroutine(instance.SaveCoroutine(false, null));
            }
        }

        public void EnableAutosave()
        {
            // Only one autosave loop runs; repeat calls do nothing until StopAutosave.
            if (autosaveRoutine == null)
                autosaveRoutine = StartCoroutine(AutoSave());
        }

        public void StopAutosave()
        {
            if (autosaveRoutine != null)
            {
                StopCoroutine(autosaveRoutine);
                autosaveRoutine = null;
            }
        }

        public Coroutine RunSave(bool force = true, Action<bool> done = null)
        {
            return StartCoroutine(SaveCoroutine(force, done));
        }
        
        private void OnApplicationPause(bool pauseStatus)
        {
        }

        /// <summary>
        /// The first quit request is cancelled and starts a forced save. Its callback sets
        /// onQuitSaveDone and calls Application.Quit, which comes back here and now returns true
        /// after LogBackup's end check.
        /// </summary>
        private bool WantsToQuit()
        {
            if (!onQuitSaveDone)
            {
                Debug.Log("Player prevented from quitting.");
                RunSave(true, (ok) =>
                {
                    Debug.Log("Quit save done");
                    onQuitSaveDone = true;
                    Application.Quit();
                });

                return false;
            }
            else
            {
                logBackup?.CrashCeckEnd();
                return true;
            }
        }
    }
}
