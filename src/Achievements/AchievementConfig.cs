/*
 * Holds the static achievement definitions, a lookup keyed by achievement type, and a
 * per-achievement progress counter that is saved as one 64-bit integer.
 */
namespace NorviVan.Achievements
{
    public struct AchievementConfig
    {
        public AchieveType type;
        public string id;
        public int max;
        public ChangeType change;

        /// <summary>
        /// Entries left at the default max of 0 are one-shot unlocks, and a positive max marks a
        /// counted stat.
        /// </summary>
        public bool HasStat => max > 0;

        public AchievementConfig(AchieveType type, string id, int max = 0, ChangeType change = ChangeType.Max)
        {
            this.type = type;
            this.id = id;
            this.max = max;
            this.change = change;
        }
    }

    public class AchievementsSet
    {
        public AchievementConfig[] achievements;

        public AchievementConfig GetAchievement(AchieveType type)
        {
            // The enum value is used as the array index, so the array must list entries in
            // AchieveType order.
            return achievements[(int) type];
        }
    }

    public class AchievementProgress : IIxnenexSerializable
    {
        public long count;

        public void Read(System.IO.BinaryReader reader, int saveVer)
        {
            count = reader.ReadInt64();
        }

        public void Write(System.IO.BinaryWriter writer)
        {
            writer.Write(count);
        }
    }
}
