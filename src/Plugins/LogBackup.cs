/*
 * Detects an unclean previous exit with a marker file in the persistent data folder: the
 * constructor creates it when absent, CrashCeckEnd deletes it on a proper exit, and finding it at
 * startup means the last run ended without that call. In that case the previous run's log is
 * copied to a timestamped file and old copies beyond a limit are pruned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NorviVan {
    // Backup the old log into another log if the previous run crashed.
    internal class LogBackup {
        const string CRASH_CHECK_FILE = "exitCheck";
        const string LOG_BACKUP_PREFIX = "crash-log-copy";
        const int CRASH_LOG_LIMIT = 20;

        FileInfo crashCheckFileInfo;

        bool lastRunCrashed;

        public bool LastRunCrashed => lastRunCrashed;

        public LogBackup(){
            CrashCheckStart();
        }

        private void CrashCheckStart(){
            try{ 
                var path = Path.Join(Application.persistentDataPath, CRASH_CHECK_FILE);
                crashCheckFileInfo = new FileInfo(path);
                // The existing marker is left in place, so it keeps signalling until CrashCeckEnd
                // removes it.
                if(crashCheckFileInfo.Exists){
                    // Backup log
                    lastRunCrashed = true;
                    Debug.Log("Previous run didn't close properly, making backup of previous log file");
                    BackupLog(true);
                }else{
                    Debug.Log("Previous run closed properly.");
                    // Create the crash check file.
                    using(crashCheckFileInfo.Create()){}
                }
            }catch(Exception e){
                Debug.LogWarning($"Failed to do exit check start {e}");
            }
        }
        public void CrashCeckEnd(){
            try{
                // Delete the crash file. When this func is called, the game knows it has exited properly.
                crashCheckFileInfo?.Delete();
            }
            catch(Exception){}
        }

        private void BackupLog(bool previous){
            var logPath = Application.consoleLogPath;
            if(string.IsNullOrEmpty(logPath))
                return;

            string folderPath = System.IO.Path.GetDirectoryName(logPath);
            // previous reads Player-prev.log in the log folder instead of the current log path.
            string fromPath = previous?Path.Join(folderPath, "Player-prev.log"):logPath;
            var fromInfo = new FileInfo(fromPath);
            if(!fromInfo.Exists){
                Debug.LogWarning($"Tried to backup logfile {fromPath} but it was missing.");
                return;
            }
            var cTime = fromInfo.CreationTime;
            
            // Named from the log's creation time, so backing up the same file again overwrites the
            // earlier copy through CopyTo's overwrite flag.
            var toName = $"{LOG_BACKUP_PREFIX}-{cTime.Year}_{cTime.Month}_{cTime.Day}-{cTime.Hour}_{cTime.Minute}_{cTime.Second}.txt";
            var toPath = Path.Join(Application.persistentDataPath, toName);
            fromInfo.CopyTo(toPath, true);
            Debug.Log($"Copied previous log to '{toPath}'");

            var backups = new DirectoryInfo(Application.persistentDataPath).GetFiles($"{LOG_BACKUP_PREFIX}-*");
            if(backups.Length <= CRASH_LOG_LIMIT)
                return;
            // Sort them
            var list = new List<FileInfo>(backups);
            // remove the oldest ones
            list.Sort((FileInfo a, FileInfo b)=>a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            // After the oldest-first sort, removing the last CRASH_LOG_LIMIT entries leaves only
            // the older surplus for deletion. Example: 23 backups leave the 3 oldest to delete.
            list.RemoveRange(list.Count - CRASH_LOG_LIMIT, CRASH_LOG_LIMIT);
            foreach(var elm in list){
                try{
                    elm.Delete();
                }
                catch(Exception){}
            }
        }
    }
}
