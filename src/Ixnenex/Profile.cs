/*
 * Owns the single Profile instance that holds persistent data: the multi-slot ProfileData, the
 * settings, and the platform backend that reads and writes raw bytes. getInstance creates the
 * instance lazily and loads it once, reading the session data group, resetting the data if that
 * fails, and then reading settings. Save writes the active slot, then the profile data, then the
 * settings, each to its own platform target, and is limited to one save per five minutes unless
 * forced. LoadSession reads a single slot with version checks, and SynchronizeSave reconciles
 * three slot descriptions with remote storage when the platform offers it.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Text;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.IO.Compression;

namespace NorviVan
{
    public class Profile
    {
        private static Profile profileInstance;
        public static string preliminaryLanguage = "";

        public static readonly string SAVE_FILE_NAME = "session";
        public static readonly string EXPERIMENTAL_TRANSLATION_PATH = Application.persistentDataPath + "/experimental.xml";

        private const bool ON_DIRECT_SCENE_LOAD0 = false;
        public ProfileData data;
        private Settings settings = new Settings();
        public SaveDescription[] saveDescriptions; // Save descriptions are cached here.
        public PlatformInterface platformInterface;
        bool loaded = false;
        public bool restoreBackup = false;

        /// <summary>
        /// When the slot has no active run but already holds a session, that session is returned as
        /// is and the runtime is not set up again.
        /// </summary>
        public GameSession activeSession
        {
            get
            {
                var slot = activeSlot;
                if (slot.hasActiveRun)
                    return slot.session;

                // Before the Profile 'Loaded' property returns any empty profile is quite possible and it is better to start some random type than have someone stare at a black screen forever.
                if (slot.session == null)
                {
                    slot.session = new GameSession();
                    SessionRuntime.instance.InitFromRules(CampaignRules.TestRules(false), null);
                }
                return slot.session;
            }
        }

        public enum SaveLoadResult
        {
            Ok,
            TooOld,
            RunTooOld,
            TooNew,
            OtherError
        };

        /// <summary>
        /// Creates and stores a non-empty SaveSlot on first access, so this never returns null.
        /// </summary>
        public SaveSlot activeSlot => data.activeSlot ?? (data.activeSlot = new SaveSlot { empty = false });

        public bool justLaunched = true;

        public bool Loaded => loaded;
        /// <summary>
        /// Keeps calling PerformLoad until it succeeds in setting loaded; PerformLoad itself
        /// returns at once after the first completion.
        /// </summary>
        public static Profile getInstance()
        {
            if (profileInstance == null)
            {
                profileInstance = new Profile();
            }

            if (!profileInstance.Loaded)
            {
                profileInstance.PerformLoad();
            }

            return profileInstance;
        }

        /// <summary>
        /// Skips loading entirely, which lets PreloadLanguage run before the full profile load.
        /// </summary>
        public static Profile getInstanceMinimalInit()
        {
            if (profileInstance == null)
                profileInstance = new Profile();
            return profileInstance;
        }

        public static ProfileData GetData()
        {
            return getInstance().data;
        }

        public static GameSession GetSession()
        {
            return getInstance().activeSession;
        }

        public static SaveSlot GetSaveSlot()
        {
            return getInstance().activeSlot;
        }

        public static Settings GetSettings()
        {
            return getInstance().settings;
        }

        /// <summary>
        /// Private, so the static getters are the only way to obtain a Profile.
        /// </summary>
        private Profile()
        {
            Debug.Log("making profile");
            data = new ProfileData();
            platformInterface = CreatePlatformInterface();

            lastSaveBackupTime = Time.realtimeSinceStartup;

            restoreBackup = false;
        }

        /// <summary>
        /// Out-of-range indexes are ignored. The slot becomes a fresh SaveSlot with a non-empty
        /// description that has no active run, and a forced save is requested with a callback that
        /// does nothing.
        /// </summary>
        public void ClearSlot(int index)
        {
            if (!data.ValidSessionIndex(index))
                return;

            SaveDescription saveDescr = new SaveDescription();
            saveDescr.hasActiveRun = false;
            saveDescr.empty = false;

            data.sessionDescriptions[index] = saveDescr;
            data.SetSession(index, new SaveSlot());

            SingletonTemplate<SaveProcessor>.instance.RunSave(true, (bool done) => { });
        }

        /// <summary>
        /// Version 53 is the newest accepted and negative versions are rejected. Up to 10, nothing
        /// is parsed and the slot stays a blank SaveSlot. Up to 47, the slot is parsed but its run
        /// is dropped. For example, version 45 returns RunTooOld when force is false; with force it
        /// loads the slot without an active run. Any exception returns OtherError, and data stays
        /// unchanged because SetSession is only reached at the end.
        /// </summary>
        public SaveLoadResult LoadSession(int index, bool force = true)
        {
            try
            {
                Debug.Log("Loading sesssion");
                using (BinaryReader reader = platformInterface.LoadSessionBytes(index))
                {
                    SaveSlot session = new SaveSlot();
                    Debug.Log("Parsing session data");

                    int sessionVersion = reader.ReadInt32();
                    if (sessionVersion < 0)
                    {
                        Debug.LogError(String.Format("Session save version '{0}' bad.", sessionVersion));
                        return SaveLoadResult.OtherError;
                    }
                    
                    if (sessionVersion > 53)
                        return SaveLoadResult.TooNew;
                    
                    if (sessionVersion <= 10)
                    {
                        if (!force)
                            return SaveLoadResult.TooOld;
                    }
                    else
                    {
                        if (sessionVersion <= 47 && !force)
                            return SaveLoadResult.RunTooOld;

                        session.Read(reader, sessionVersion);
                    }

                    if (sessionVersion <= 47)
                        session.hasActiveRun = false;

                    data.SetSession(index, session);
                    return SaveLoadResult.Ok;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Session loading error!" + e.Message + "\n" + e.StackTrace);
                Debug.Log(e.Message);
            }

            return SaveLoadResult.OtherError;
        }

        /// <summary>
        /// When LoadImpl fails, including when no save data exists, the bad save is backed up and
        /// the profile data is reset before settings are read.
        /// </summary>
        public void PerformLoad()
        {
            if (loaded)
                return;

            bool loadedOld = LoadImpl();
            if (!loadedOld)
            {
                Debug.Log("Failed to load save file properly");
                ((DesktopPlatform)platformInterface).BackupBadSave();
                Reset();
            }

            // A null result from LoadSettings becomes default Settings. When the profile load
            // succeeded, settings carried inside the profile data take priority.
            settings = LoadSettings() ?? new Settings();
            // Should not happen anymore.
            if (loadedOld && data.oldSettings != null)
                settings = data.oldSettings;

            loaded = true;
        }

        public void Reset()
        {
            data.Reset();
        }

        /// <summary>
        /// Stores a fresh non-empty slot and immediately records its description so the slot list
        /// reflects it without a save.
        /// </summary>
        public void PrepareNewSlot(int index)
        {
            var slot = new SaveSlot{ empty = false };
            data.SetSession(index, slot);
            data.sessionDescriptions[index] = slot.MakeSaveDescription();
        }

        float lastSaveBackupTime;
        public bool saveInProgress = false;
        const double SAVE_SAFETY_INTERVAL = 5 * 60.0;
        /// <summary>
        /// Because lastSaveTime starts at -100, the first unforced save is allowed only once more
        /// than 200 seconds have passed since startup (elapsed time − (−100) &gt; 300).
        /// </summary>
        public bool CanSave() { return Time.realtimeSinceStartupAsDouble - lastSaveTime > SAVE_SAFETY_INTERVAL; }
        /// <summary>
        /// A second call during a save returns without doing anything. lastSaveTime is stamped
        /// before writing, so a save that fails still counts toward the interval.
        /// </summary>
        public void Save(bool force = false)
        {
            if (saveInProgress)
                return;

            // If we didn't get the confirmation for last save commencing, let us wait just a little more.
            if (!force && !CanSave())
                return;

            lastSaveTime = Time.realtimeSinceStartup;

            saveInProgress = true;

            try
            {

                // the game session is written after everything (it contains save dates from sessions)
                if (data.ValidSessionIndex(data.CurrentSessionIndex))
                {
                    data.activeSlot.MakeSaveDescription();
                    using (MemoryStream msession = new MemoryStream())
                    {
                        using (BinaryWriter bwses = new BinaryWriter(msession, Encoding.UTF8))
                            data.activeSlot.WriteWithVersion(bwses);

                        byte[] arrsession = msession.ToArray();
                        // The description is updated before WriteGameData below, so the profile
                        // data written next carries the new save date of this slot.
                        data.sessionDescriptions[data.CurrentSessionIndex] = data.activeSlot.MakeSaveDescription();
                        platformInterface.SaveSessionBytes(data.CurrentSessionIndex, arrsession);
                    }
                }

                using (MemoryStream mdata = new MemoryStream())
                {
                    using (BinaryWriter bw = new BinaryWriter(mdata, Encoding.UTF8))
                    {
                        data.WriteGameData(bw);
                        // Closing flushes the writer into mdata. MemoryStream.ToArray still works
                        // after the stream has been closed.
                        bw.Close();

                        byte[] arr = mdata.ToArray();
                        platformInterface.SaveData(PlatformInterface.DataGroup.Session, arr);

                        using (MemoryStream msettings = new MemoryStream())
                        {
                            using (BinaryWriter bw1 = new BinaryWriter(msettings, Encoding.UTF8))
                            {
                                settings.WriteWithVersion(bw1);
                                bw1.Close();

                                byte[] arr1 = msettings.ToArray();
                                platformInterface.SaveData(PlatformInterface.DataGroup.Settings, arr1);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged. saveInProgress is cleared after the try block, so one
                // failed save does not block later ones.
                Debug.LogWarning(e);
            }
            saveInProgress = false;
        }

        /// <summary>
        /// Returns false when no data exists (the reader is null), when parsing reports failure, or
        /// when an exception is thrown.
        /// </summary>
        public bool LoadImpl()
        {
            Debug.Log("loading profile");

            try
            {
                using (BinaryReader reader = platformInterface.LoadData(PlatformInterface.DataGroup.Session, -1))
                {
                    if (reader != null)
                    {
                        Debug.Log("Has save data, trying to read it");

                        if (!data.LoadData(reader))
                            return false;

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Game loading error!" + e.Message + "\n" + e.StackTrace);
                Debug.Log(e.Message);
            }
            
            return false;
        }

        /// <summary>
        /// Returns null both when no settings are stored and when reading throws, which leaves the
        /// choice of fallback to the caller.
        /// </summary>
        public Settings LoadSettings()
        {
            try
            {
                using (BinaryReader reader = platformInterface.LoadData(PlatformInterface.DataGroup.Settings))
                {
                    if (reader != null)
                    {
                        var s = new Settings();
                        s.ReadWithWithVersion(reader);
                        return s;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Settings loading error! '" + e.Message + "'\n" + e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// An empty result from the stored data falls back to preliminaryLanguage.
        /// </summary>
        public static string PreloadLanguage()
        {
            // Sometimes the loading is quite slow. The user interface will use the reported language to decide what colonist names to generate, etc.
            // Checking the language before that matches the player selected language may be of use.

            string lang = "";
            lang = getInstanceMinimalInit().PreloadLanguageImpl();

            if (lang == "")
                return preliminaryLanguage;
            return lang;
        }

        string PreloadLanguageImpl()
        {
            string lang = "";
            try
            {
                BinaryReader reader = platformInterface.LoadData(PlatformInterface.DataGroup.Session, 128);
                if (reader != null)
                {
                    lang = ProfileData.LoadLanguageData(reader);
                    return lang;
                }
            }
            catch (Exception e)
            {
                Debug.Log("Game language loading error!" + e.Message + "\n" + e.StackTrace);
                Debug.Log(e.Message);
            }

            return lang;

        }

        /// <summary>
        /// On first login each of the three slots is merged separately. A slot that exists only
        /// locally is kept and uploaded, and one that exists only remotely is taken from remote.
        /// When both exist, the later lastModification wins and equal times go to remote. When
        /// neither exists, a new empty description is stored. On later syncs the remote list is
        /// adopted wholesale.
        /// </summary>
        public void SynchronizeSave(bool firstLogin, Action<bool> done)
        {
            var platform = platformInterface as IPlatformWithRemoteSaves;

            // No cloud support
            if (platform == null)
            {
                done?.Invoke(true);
                return;
            }

            // The local descriptions are copied by reference before the asynchronous request, and
            // the merge uses those entries.
            int SLOTS = 3;

            var localDescr = new SaveDescription[SLOTS];
            for (int i = 0; i < SLOTS; ++i)
                localDescr[i] = data.sessionDescriptions[i];

            Debug.Log("Starting get save descriptions");
            platform.GetSaveDescriptions((SaveDescription[] remoteDescr) =>
            {
                SaveDescription[] retainedList = new SaveDescription[SLOTS];
                Debug.Log("Get save save descriptions done");
                if (remoteDescr == null)
                {
                    done?.Invoke(false);
                    return;
                }

                if (firstLogin)
                {
                    bool[] localPushRequired = new bool[SLOTS];

                    int pushesRequired = 0;
                    for (int i = 0; i < SLOTS; ++i)
                    {
                        bool has_save_local = !localDescr[i].empty;
                        // A remote entry may be null, which counts as no remote save. Local
                        // entries are used without a null check.
                        bool has_save_remote = remoteDescr[i] != null && !remoteDescr[i].empty;

                        if (has_save_local && !has_save_remote)
                        {
                            localPushRequired[i] = true;
                            retainedList[i] = localDescr[i];
                            pushesRequired++;
                        }
                        else if (!has_save_local && has_save_remote)
                        {
                            retainedList[i] = remoteDescr[i];
                        }
                        else if (has_save_local && has_save_remote)
                        {
                            bool remoteIsNewer = true;
                            if (localDescr[i].lastModification != remoteDescr[i].lastModification)
                                remoteIsNewer = remoteDescr[i].lastModification > localDescr[i].lastModification;

                            if (remoteIsNewer)
                                retainedList[i] = remoteDescr[i];
                            else
                            {
                                retainedList[i] = localDescr[i];
                                localPushRequired[i] = true;
                                pushesRequired++;
                            }
                        }
                        else
                        {
                            retainedList[i] = new SaveDescription();
                        }
                    }


                    data.sessionDescriptions = retainedList;
                    bool uploadSuccessful = true;
                    // Each upload callback decrements this counter. done fires once, when the last
                    // callback arrives, with the AND of all upload results.
                    int uploadsRemain = pushesRequired;
                    for (int i = 0; i < SLOTS; ++i)
                    {
                        if (localPushRequired[i])
                        {
                            platform.SaveToSlot(i, retainedList[i], SessionAsBytes(i), (bool good) =>
                            {
                                uploadsRemain--;
                                uploadSuccessful &= good;

                                if (uploadsRemain == 0)
                                    done?.Invoke(uploadSuccessful);
                            }, null);
                        }
                    }

                    // Without any uploads no callback will ever fire, so done is invoked here.
                    if (pushesRequired == 0)
                    {
                        done?.Invoke(true);
                        return;
                    }
                }
                else
                {
                    // On any other sync we always use the data
                    retainedList = remoteDescr;
                    data.sessionDescriptions = retainedList;
                    done?.Invoke(true);
                }
            });
        }

        /// <summary>
        /// initialSynchronizeDone is only set by a successful first sync, so after a failure the
        /// next call merges as a first login again.
        /// </summary>
        public void SynchronizeSave(Action<bool> done)
        {
            if (data.initialSynchronizeDone)
            {
                SynchronizeSave(false, done);
            }
            else
            {
                SynchronizeSave(true, (bool good) =>
                {
                    data.initialSynchronizeDone |= good;
                    done?.Invoke(good);
                });
            }
        }

        // Upload save to the cloud
        public byte[] SessionAsBytes(int index)
        {
            // Returns the raw stored bytes of the slot, or null when the platform has none.
            var reader = platformInterface.LoadSessionBytes(index);
            if (reader == null)
                return null;
            using (reader)
            using (var bytes = new MemoryStream())
            {
                reader.BaseStream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        PlatformInterface CreatePlatformInterface()
        {
            return new SteamPlatform();
        }
        
        /// <summary>
        /// Starting at -100 makes the first unforced save wait a shorter time than the full
        /// interval.
        /// </summary>
        public double lastSaveTime = -100;
    }
}
