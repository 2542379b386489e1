/*
 * Holds one save slot's persistent state, from the optional in-progress run to codex, memorabilia,
 * achievements and recent combat stats, and serializes it in a fixed field order. Write always
 * emits the current layout, and WriteWithVersion prefixes it with CURRENT_SAVE_FILE_VERSION. Read
 * walks the same order but reads each field only if the file's version already had it, then hands
 * the slot to GameContentUpgrade. Most fields a version lacks keep whatever the object held before
 * the Read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorviVan
{
    // Класс слота с сейвом
    public class SaveSlot : IIxnenexSerializable
    {
        /// <summary>
        /// Memorabilia records for one group, keyed by integer id.
        /// </summary>
        public class FoundMemorabiliaList : IIxnenexSerializable
        {
            public Dictionary<int, FoundMemorabiliaRecord> entries = new();
            
            public void Read(BinaryReader reader, int saveVer)
            {
                entries = reader.ReadSerializableDict<int, FoundMemorabiliaRecord>(saveVer);
            }

            public void Write(BinaryWriter writer)
            {
                writer.WriteDict(entries);
            }
        }

        /// <summary>
        /// A single flag recording whether a found memorabilia entry has been read.
        /// </summary>
        public class FoundMemorabiliaRecord : IIxnenexSerializable
        {
            public bool wasRead;
            
            public void Read(BinaryReader reader, int saveVer)
            {
                wasRead = reader.ReadBoolean();
            }

            public void Write(BinaryWriter writer)
            {
                writer.Write(wasRead);
            }
        }

        public bool empty = true;
        public bool hasActiveRun;
        public GameSession session;
        public OnboardingSystem.State tutorialState = new OnboardingSystem.State();
        public Dictionary<string, PersistentProgressTracker> characterMetaProgress = new Dictionary<string, PersistentProgressTracker>();
        public HashSet<string> trinketUnlocks = new HashSet<string>();
        public CodexItemCollection trinketCodex = new CodexItemCollection();
        public CodexItemCollection enemyCodex = new CodexItemCollection();
        public CodexItemCollection survivorCodex = new CodexItemCollection();
        public CodexItemCollection statusEffectCodex = new CodexItemCollection();
        public CodexItemCollection abilityCodex = new CodexItemCollection();
        public long runCount = 0;
        public int mainCampaignBoss = 0;
        public int ascension = -1;
        public int lastAscensionAttempt = 0;
        public List<string> lastRunChallenges = new List<string> { };
        public Dictionary<string, FoundMemorabiliaList> memorabiliaFound = new Dictionary<string, FoundMemorabiliaList>();
        public Achievements.AchievementState achievements = new Achievements.AchievementState();
        /// <summary>
        /// Set to the file's version by Read; a slot built in memory starts at the current version.
        /// </summary>
        public int readVersion = ProfileData.CURRENT_SAVE_FILE_VERSION;

        public List<CombatStats> lastCombatStats = new List<CombatStats>();

        /// <summary>
        /// Returns null when the group, its entries table or the id is missing.
        /// </summary>
        public FoundMemorabiliaRecord GetMemoribiliaState(string group, int id)
        {
            var list = memorabiliaFound.GetValueOrDefault(group);
            if (list == null) return null;
            var table = list.entries;
            if (table == null) return null;
            return table.GetValueOrDefault(id);
        }

        /// <summary>
        /// saveVer must be the version of the bytes being read, since it gates every optional field
        /// below.
        /// </summary>
        public void Read(BinaryReader reader, int saveVer)
        {
            readVersion = saveVer;
            // v24 теперь 2 флага+сохранение сессии
            if (saveVer < 24)
            {
                //V0-V23
                //CurrentSessionSave0V // Пытаемся это счесть 1 сейвом
                empty = reader.ReadBoolean();
                // Before V24 only one flag existed, so any non-empty slot is treated as holding a
                // run.
                hasActiveRun = !empty;
            }
            else
            {
                //V24+
                //CurrentSessionSaveV
                empty = reader.ReadBoolean(); //пустой слейв случае таких данных как changelog
                hasActiveRun = reader.ReadBoolean();
            }

            // A session is read only when the flag says one was written, matching Write.
            if(hasActiveRun)
            {
                session = new GameSession();
                session.Read(reader, saveVer);
            }

            // runCount exists from V24 on; older files keep the in-memory count.
            if (saveVer >= 24) runCount = reader.ReadInt64();

            // Перенесли сюда
            if (saveVer >=25) characterMetaProgress = reader.ReadSerializableDict<string, PersistentProgressTracker>(saveVer);

            if (saveVer >= 27) tutorialState.Read(reader, saveVer);

            if (saveVer >= 31) memorabiliaFound = reader.ReadSerializableDict<string, FoundMemorabiliaList>(saveVer);

            // Cleared even for files older than V33, so unlocks from a previous Read do not
            // linger.
            trinketUnlocks.Clear();
            if (saveVer >= 33) 
            {
                foreach (var trinket in reader.ReadSimpleArray<string>(saveVer))
                {
                    trinketUnlocks.Add(trinket); 
                }
            }
            
            // Read order follows the write order, not version order, so the V50 and V51 codex
            // blocks come before the V34 and V40 fields.
            if (saveVer >= 50)
            {
                trinketCodex.Read(reader, saveVer);
                enemyCodex.Read(reader, saveVer);
                survivorCodex.Read(reader, saveVer);
                statusEffectCodex.Read(reader, saveVer);
            }

            if (saveVer >= 51)
            {
                abilityCodex.Read(reader, saveVer);
            }

            if (saveVer >= 34)
            {
                mainCampaignBoss = reader.ReadInt32(); 
            }

            if (saveVer >= 40)
            {
                ascension = reader.ReadInt32(); 
                lastAscensionAttempt = reader.ReadInt32(); 
            }
            else
            {
                // Files before V40 get the same defaults as a new slot.
                ascension = -1;
                lastAscensionAttempt = 0;
            }

            if (saveVer >= 44)
            {
                lastRunChallenges = reader.ReadSimpleArray<string>(saveVer, 2048).ToList();
            }

            if (saveVer >= 51)
            {
                achievements.Read(reader, saveVer);
            }

            if (saveVer >= 42)
            {
                lastCombatStats = reader.ReadSerializableArray<CombatStats>(saveVer).ToList();
            }

            // Runs after every field is in place and receives the file's version.
            GameContentUpgrade.UpgradeContent(this, saveVer);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(empty);
            writer.Write(hasActiveRun);
            if (hasActiveRun)
            {
                writer.Write(session);
            }

            writer.Write(runCount);
            writer.WriteDict<string, PersistentProgressTracker>(characterMetaProgress);
            writer.Write(tutorialState);
            writer.WriteDict<string, FoundMemorabiliaList>(memorabiliaFound);

            var toSerialize = trinketUnlocks.ToList();
            // Sorting also makes equal sets serialize to identical bytes.
            toSerialize.Sort(); // в этом есть небольшая нужда, для отладки в основном
            writer.WriteSimpleArray(toSerialize, false);

            writer.Write(trinketCodex);
            writer.Write(enemyCodex);
            writer.Write(survivorCodex);
            writer.Write(statusEffectCodex);
            writer.Write(abilityCodex);

            writer.Write(mainCampaignBoss);
            writer.Write(ascension);
            writer.Write(lastAscensionAttempt);

            writer.WriteSimpleArray(lastRunChallenges, false);

            writer.Write(achievements);

            // Stats are written in list order, newest first.
            writer.WriteSerializableArray(lastCombatStats.ToArray(), false);
        }

        public void WriteWithVersion(BinaryWriter writer)
        {
            writer.Write(ProfileData.CURRENT_SAVE_FILE_VERSION);
            Write(writer);
        }

        /// <summary>
        /// An active run with a session supplies the description, with the slot's flags copied over
        /// it. Otherwise a blank description with hasActiveRun false is used, even when the flag is
        /// set but session is null. fresh is set to true either way.
        /// </summary>
        public SaveDescription MakeSaveDescription()
        {
            SaveDescription des;
            if(hasActiveRun && session != null)
            {
                des = session.MakeSaveDescription();
                des.empty = empty;
                des.hasActiveRun = hasActiveRun;
            }
            else
            {
                des = new SaveDescription();
                des.empty = empty;
                des.hasActiveRun = false;
            }
            des.fresh = true;
            return des;
        }

        public void AddCombatStats(CombatStats stats)
        {
            // Newest first, capped at 50. With 50 stored, inserting makes 51, and the oldest, now
            // at index 50, is removed.
            lastCombatStats.Insert(0, stats);
            const int COMBAT_STATS_CAPACITY = 50;
            if(lastCombatStats.Count > COMBAT_STATS_CAPACITY)
            {
                lastCombatStats.RemoveRange(COMBAT_STATS_CAPACITY, lastCombatStats.Count - COMBAT_STATS_CAPACITY);
            }
        }
    }
}
