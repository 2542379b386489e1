/*
 * Stores desktop saves as plain files under a configurable folder: one profile file, one settings
 * file and a numbered file per save slot. Loads hand back a BinaryReader over an open FileStream,
 * or null when the file is absent. Slot saves go through a temporary file plus a rotating chain of
 * backups, while profile and settings writes overwrite in place. Sign-in, achievements and stats
 * have no desktop backend; they only report failure or log.
 */
using System;
using System.IO;
using static NorviVan.PlatformInterface;
using System.Text;
using UnityEngine;

namespace NorviVan
{
    public class DesktopConfig
    {
        public static readonly string SAVE_FILE_NAME = "sessions";//.sav
        public static readonly string SAVE_SLOT_FILE_NAME = "session";//.sav
        /// <summary>
        /// Default paths resolve to sessions.sav and settings.bin under
        /// Application.persistentDataPath, and slot files resolve to session_&lt;n&gt;.sav in the
        /// same folder.
        /// </summary>
        public static readonly DesktopConfig DEFAULT_CONFIG = new()
        {
            SAVE_FILE_FOLDER = Application.persistentDataPath,
            SAVE_FILE_PATH = Application.persistentDataPath + "/" + SAVE_FILE_NAME + ".sav",
            SETTINGS_FILE_PATH = Application.persistentDataPath + "/settings.bin",
        };

        public string SAVE_FILE_FOLDER;
        public string SAVE_FILE_PATH;
        public string SETTINGS_FILE_PATH;
        public bool doBackups = true;
        
        /// <summary>
        /// MemberwiseClone gives a shallow copy. Every field is a string or a bool, so editing the
        /// copy leaves the source unchanged, including DEFAULT_CONFIG.
        /// </summary>
        public DesktopConfig Copy()
        {
            return (DesktopConfig)this.MemberwiseClone();
        }
    }

    public class DesktopPlatform : PlatformInterface
    {
        private DesktopConfig config;
        private const int MAX_BACKUP_LEVELS = 32;
        
        /// <summary>
        /// A null argument uses the shared DEFAULT_CONFIG object itself, not a copy.
        /// </summary>
        public DesktopPlatform(DesktopConfig config=null)
        {
            if (config == null)
                this.config = DesktopConfig.DEFAULT_CONFIG;
            else
                this.config = config;
        }

        public virtual SigninRequirement signInRequirement => SigninRequirement.None;

        public virtual bool SignedIn => false;

        public virtual bool SigningIn => false;

        public virtual bool OverlayPause => false; 

        public virtual void SignIn(bool force, Action<bool> doneCallback)
        {
            doneCallback?.Invoke(false);
        }

        public virtual void SignOut()
        {
        }

        public virtual void UnlockAchievement(Achievements.AchievementConfig achievment)
        {
            Debug.Log(string.Concat("Unlocking desktop achievment '", achievment.id, "'"));
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it to release the file handle. A
        /// missing profile file is checked up front, while a missing settings file is caught.
        /// </summary>
        public BinaryReader LoadData(DataGroup group, long countNeeded = -1)
        {
            switch (group)
            {
                case DataGroup.Session:
                    if (hasSave())
                    {
                        Debug.Log("Has save file, trying to read it");
                        var savePath = config.SAVE_FILE_PATH;
                        var loadBytes = new FileStream(savePath, FileMode.Open);
                        return new BinaryReader(loadBytes);
                    }
                    break;
                case DataGroup.Settings:
                    try
                    {
                        var loadBytes = new FileStream(config.SETTINGS_FILE_PATH, FileMode.Open);
                        return new BinaryReader(loadBytes);
                    }
                    catch (FileNotFoundException)
                    {
                        return null;
                    }
            }
            return null;
        }

        /// <summary>
        /// Slot 2 maps to &lt;folder&gt;/session_2.sav, and the index is not range-checked here.
        /// </summary>
        private string SessionFilePath(int session)
        {
            return $"{config.SAVE_FILE_FOLDER}/{DesktopConfig.SAVE_SLOT_FILE_NAME}_{session}.sav";
        }

        public BinaryReader LoadSessionBytes(int session)
        {
            string filepath = SessionFilePath(session);
            try
            {
                var loadBytes = new FileStream(filepath, FileMode.Open);
                return new BinaryReader(loadBytes);
            }
            catch (FileNotFoundException)
            {
                Debug.LogWarning("Session save file not found");
                return null;
            }
        }

        /// <summary>
        /// Profile and settings files are written with backup off, so they are truncated and
        /// rewritten in place.
        /// </summary>
        public bool SaveData(DataGroup group, byte[] data)
        {
            switch (group)
            {
                case DataGroup.Session:
                    return SaveFile(data, config.SAVE_FILE_PATH, false);
                case DataGroup.Settings:
                    return SaveFile(data, config.SETTINGS_FILE_PATH, false);
                default:
                    Debug.LogError($"Unsupported data category {group}");
                    return false;
            }
        }

        public void SaveSessionBytes(int session, byte[] data)
        {
            // Slot files are the only ones that get backups, and the success flag from SaveFile is
            // discarded.
            SaveFile(data, SessionFilePath(session), true);
        }
        
        /// <summary>
        /// For example, session_0.sav with depth 1 and pair 0 gives session_0.sav.1_0.bak.
        /// </summary>
        private string backupString(string name, int depth, int pair)
        {
            return name + $".{depth}_{pair}.bak";
        }

        /// <summary>
        /// Frees this depth's pair-0 slot before a new backup arrives. A lone pair 0 moves to pair
        /// 1, while a full pair sends pair 1 down to the next depth's pair 0 and deletes pair 0.
        /// The recursive call runs first so the deeper slot is already vacated. Traced from no
        /// backups: the third save leaves 0_0 and 0_1, and the fourth moves 0_1 to 1_0 and drops
        /// the old 0_0. Older versions therefore survive at growing intervals.
        /// </summary>
        private void BackupShift(string base_name, int depth)
        {
            var file0 = backupString(base_name, depth, 0);
            var file1 = backupString(base_name, depth, 1);
            var file_next = backupString(base_name, depth + 1, 0);
            
            if (File.Exists(file1))
            {
                if (depth < MAX_BACKUP_LEVELS) // Если файл задел край, то закрываем цепочку и удаляем этот бэкап тупо
                {
                    BackupShift(base_name, depth + 1);
                    File.Delete(file_next);
                    File.Move(file1, file_next);
                }
                else
                {
                    File.Delete(file1);
                }
                File.Delete(file0);
            }
            else if (File.Exists(file0))
            {
                File.Delete(file1);
                File.Move(file0, file1);
            }
        }
        
        private bool SaveFile(byte[] data, string file, bool backup)
        {
            if (backup && config.doBackups) // Если выключено резервное сохранение, то мы просто перезаписываем файл
            {
                string tmpFile = file + ".new";
                using (var stream = new FileStream(tmpFile, FileMode.Create))
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so in
                    // both branches the file holds exactly data.
                    writer.Write(data);
                }

                try
                {              
                    BackupShift(file, 0);
                    File.Move(file, backupString(file, 0, 0));
                }
                catch (Exception)
                {
                    Debug.Log("Could not make file backup to path: " + file + ".[n]_[n].bak");
                }
                File.Move(tmpFile, file);

                return true;
            } 
            else
            {
                using (var stream = new FileStream(file, FileMode.Create))
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    writer.Write(data);
                    return true;
                }
            }
        }

        private bool hasSave()
        {
            return File.Exists(config.SAVE_FILE_PATH);
        }

        public void BackupBadSave()
        {
            // With backups disabled, the bad file is left where it is.
            if (!config.doBackups) return;
            try
            {
                if(hasSave())
                {
                    int i = 1;
                    var suffix = ".bad_bak";
                    while (File.Exists(config.SAVE_FILE_PATH + i.ToString() + suffix)) ++i;
                    File.Move(config.SAVE_FILE_PATH, config.SAVE_FILE_PATH + i.ToString() + suffix);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Failed to backup bad save " + e.Message);
            }
        }

        public virtual void DumpAchievments()
        {
        }

        public virtual void ResetAchievments(StatGroup group)
        {
            return;
        }

        public virtual void UpdateAchievmentStat(Achievements.AchievementConfig achievement, int count, bool verbose)
        {
            if(verbose) Debug.Log($"Achievment progress {count}/{achievement.max}");
        }

        public virtual void SendStats()
        {
            return;
        }
    }
}
