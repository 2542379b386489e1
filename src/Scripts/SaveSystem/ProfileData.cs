using System.IO;
using UnityEngine;

namespace NorviVan
{
    public class ProfileData : IIxnenexSerializable
    {
        /// <summary>
        /// Cleared to -1 by StopSession, while lastActiveSession keeps the last slot for the next
        /// launch.
        /// </summary>
        public int CurrentSessionIndex => currentSessionIndex; // Номер текущего слота
        public string langString = DEFAULT_LANGUAGE; // Записанное значение каждый раз когда меняют язык
        public const string DEFAULT_LANGUAGE = "en";

        public Settings oldSettings;


        public bool startedFirstGame = false;


        public int lastActiveSession = -1; // Номер последнего используемого слота
        private int loadedSaveVer;
        private int currentSessionIndex = -1; // Используется вместо lastActiveSession
        public const int MAX_SESSIONS = 3;

        public SaveDescription[] sessionDescriptions;

        public SaveSlot activeSlot;

        public bool initialSynchronizeDone;

        public const long HEADER_SIZE = 128L;
        public const int SAVE_WIPE_VERSION = 10;
        public const int CURRENT_SAVE_FILE_VERSION = 53;
        /// <summary>
        /// Matches Version.V47.
        /// </summary>
        public const int RUN_WIPE = 47;

        public ProfileData()
        {
            // Guarantees sessionDescriptions holds MAX_SESSIONS non-null entries from construction
            // on.
            Reset();
        }

        public void Reset()
        {
            ResetSaveDescriptions();
        }

        public void SetSession(int index, SaveSlot session)
        {
            Debug.Log($"setting active session to {index}");
            activeSlot = session;
            lastActiveSession = index;
            currentSessionIndex = index;
            // index must be 0..MAX_SESSIONS-1 or the array write throws. The description is
            // rebuilt so the slot list reflects the live slot.
            sessionDescriptions[index] = session.MakeSaveDescription();
        }

        public void StopSession()
        {
            currentSessionIndex = -1;
            activeSlot = null;
        }

        public bool ValidSessionIndex(int value)
        {
            return value >= 0 && value < MAX_SESSIONS;
        }

        private void ResetSaveDescriptions()
        {
            sessionDescriptions = new SaveDescription[MAX_SESSIONS];
            for (int i = 0; i < sessionDescriptions.Length; ++i)
            {
                sessionDescriptions[i] = new SaveDescription();
            }
        }

        /// <summary>
        /// The write order must match what LoadData reads for CURRENT_SAVE_FILE_VERSION.
        /// oldSettings and the tracker dictionary are never written, so LoadData reads them only
        /// for old versions.
        /// </summary>
        public void WriteGameData(BinaryWriter writer)
        {
            writer.Write(CURRENT_SAVE_FILE_VERSION);
            writer.Write(langString);
            writer.Write(lastActiveSession);

            //RuntimeSettigs
            writer.Write(initialSynchronizeDone);
            writer.WriteSerializableArray(sessionDescriptions, true);
            writer.Write(startedFirstGame);
        }

        /// <summary>
        /// Relies on the version int and the language string being the first two fields. It closes
        /// the reader, which also closes its stream.
        /// </summary>
        public static string LoadLanguageData(BinaryReader reader)
        {
            var header = reader.ReadInt32();
            var lang = reader.ReadString();
            reader.Close();
            return lang;
        }
        public bool LoadData(BinaryReader reader)
        {
            // A newer file returns false before anything but loadedSaveVer changes, so current
            // fields stay as they were.
            var saveVer = loadedSaveVer= reader.ReadInt32();
            // Сейвы версии выше доступных здесь
            if (saveVer > CURRENT_SAVE_FILE_VERSION)
            {
                return false;
            }
            // Files at version 10 or below have nothing more to read; only the descriptions are
            // reset, and langString and the other fields are left unchanged.
            if (saveVer <= SAVE_WIPE_VERSION)
            {
                Reset();
            }
            else
            {
                langString = reader.ReadString();
                if (saveVer <= 37) // v1.5.? and before
                {
                    oldSettings = new Settings();
                    // Read only so the stream lines up with the fields that follow in these older
                    // files.
                    oldSettings.Read(reader, saveVer);
                }
                lastActiveSession = reader.ReadInt32();
                if (lastActiveSession < 0 || lastActiveSession > MAX_SESSIONS)
                { 
                    // Stored values below 0 or above MAX_SESSIONS are normalized to -1, the
                    // no-session value.
                    lastActiveSession = -1; 
                }
                initialSynchronizeDone = reader.ReadBoolean();
                sessionDescriptions = reader.ReadSerializableArray<SaveDescription>(saveVer, MAX_SESSIONS);
                if (saveVer >= 15) startedFirstGame = reader.ReadBoolean();

                // 15 version was only on lost-city branch and it doesn't matter anyway
                if (saveVer >= 16 && saveVer <= 24)
                {
                    // The result is discarded; the call only advances the stream past trackers
                    // stored in the profile for versions 16-24.
                    reader.ReadSerializableDict<string, PersistentProgressTracker>(saveVer);
                }
                if (string.IsNullOrEmpty(langString))
                {
                    langString = DEFAULT_LANGUAGE;
                }
            }
            return true; //it is a valid save
        }


        public void Write(BinaryWriter writer)
        {
            WriteGameData(writer);
        }

        /// <summary>
        /// The version argument is ignored because LoadData reads it from the stream. The false
        /// result for newer files is dropped here.
        /// </summary>
        public void Read(BinaryReader reader, int _saveVer)
        {
            LoadData(reader);
        }

        /// <summary>
        /// These numbers are stored in save files, so existing values must never change; new ones
        /// go at the end. LoadData rejects files above CURRENT_SAVE_FILE_VERSION, so that constant
        /// has to be raised to match.
        /// </summary>
        public struct Version
        {
            public const int BASE = 0;
            public const int V1 = 1;
            public const int V2 = 2;
            public const int V3 = 3;
            public const int V4 = 4;
            public const int V5 = 5;
            public const int V6 = 6;
            public const int V7 = 7;
            public const int V8 = 8;
            public const int V9 = 9;
            public const int V10 = 10;
            public const int V11 = 11;
            public const int V12 = 12;
            public const int V13 = 13;
            /// <summary>
            /// V14(0.5.0?) GameProgress
            /// </summary>
            public const int V14 = 14;
            /// <summary>
            /// New branch - "lost-city"
            /// </summary>
            public const int V15 = 15;
            /// <summary>
            /// Implement data system on top of GameProgress
            /// and extends "lost-city"
            /// </summary>
            public const int V16 = 16;
            /// <summary>
            /// Main v0.6.0 branch
            /// What have been implemented mainly in lost-city
            /// </summary>
            public const int V17 = 17;
            //V18 Событие в отеле что приближает начало главы
            public const int V18 = 18;
            /// Remove huge crash with new event in desert
            public const int V19 = 19;
            public const int V20 = 20;
            public const int V21 = 21;
            public const int V22 = 22;
            public const int V23 = 23;
            public const int V24 = 24;
            public const int V25 = 25; // Add session v0.12.0 (SessionSlot)
            public const int V26 = 26, V27 = 27, V28 = 28;
            public const int V29 = 29;
            public const int V30 = 30;
            public const int V31 = 31; // Ambush.memorabilia requires Find
            public const int V32 = 32; // Enhanced grid v
            public const int V33 = 33;
            public const int V34 = 34; // MainCampaignBoss
            public const int V35 = 35; // Stage Boss UI enhancement v
            public const int V36 = 36; // StartOfRun UI enhancement v
            public const int V37 = 37; // Switched to Unity built into platform functions for Settings and ProgressTracker
            public const int V38 = 38; // extra_threats
            public const int V39 = 39; // passive_leveling
            public const int V40 = 40; // ascension
            public const int V41 = 41; // promotions (RunManager.wavePromotions)
            public const int V42 = 42; // stats
            public const int V43 = 43; // speed_up
            public const int V44 = 44; // challenges
            public const int V45 = 45; // new_bestiary
            public const int V46 = 46; // dynamic_weather
            public const int V47 = 47; // run_wipe
            public const int V48 = 48; // gamepad_cursor_size
            public const int V49 = 49; // colorblind_mode
            public const int V50 = 50; // codex_v2
            public const int V51 = 51; // achievements

            public const int V52 = 52; // lives_and_castles
            public const int V53 = 53; // "Битва последней надежды"
        }

        //V11 - добавлены сейфы которые остались висеть
        //V12 - добавлены газопроводы
        //V13 новые магазины: hookshop oilshop
    }
}
