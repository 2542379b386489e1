/*
 * Tracks a point total that persists across runs and maps it onto a table of levels read through
 * XML serialization. PersistentProgressTracker stores the total together with the part gained in
 * the current run. PersistentProgressCollection walks progressLevels in order, adding up
 * pointsNeeded, to find the current level and its XP bounds.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace NorviVan
{
    public class PersistentProgressTracker : IIxnenexSerializable
    {
        public int totalPoints { get; private set; }
        public int currentRunGain { get; private set; }
        /// <summary>
        /// Derived value: a total of 250 with a current-run gain of 40 gives 210.
        /// </summary>
        public int pointsPreviousRun { get { return totalPoints - currentRunGain; } }

        public void Write(BinaryWriter writer)
        {
            writer.Write(totalPoints);
            writer.Write(currentRunGain);
        }

        public void StarNewRun()
        {
            currentRunGain = 0;
        }

        public void Read(BinaryReader reader, int saveVer)
        {
            totalPoints = reader.ReadInt32();
            // Saves before version 25 have no run gain, so all points count as earlier runs.
            if (saveVer >= 25)
                currentRunGain = reader.ReadInt32();
            else
                currentRunGain = 0;
        }

        /// <summary>
        /// Only the upper bound is clamped, and the gain is measured after clamping. From a total
        /// of 90, adding 20 with maxValue 100 leaves 100 and records a gain of 10. Negative points
        /// lower both values.
        /// </summary>
        public void Add(int points, int maxValue = int.MaxValue)
        {
            int oldPoints = totalPoints;

            totalPoints += points;
            if (totalPoints > maxValue)
                totalPoints = maxValue;

            int gain = totalPoints - oldPoints;

            currentRunGain += gain;
        }
    }

    [Serializable]
    public class PersistentProgressCollection
    {
        public struct UpgradeProgress
        {
            public int currentLevel;
            public int levelMinXp;
            public int levelMaxXp;
        }

        [XmlArrayItem("level")]
        public PersistentProgressLevel[] progressLevels;

        public int GetCurrentLevel(PersistentProgressTracker data)
        {
            return GetProgress(data).currentLevel;
        }

        /// <summary>
        /// With levels needing 100, 200 and 300 and a total of 250, the first sum of 100 is
        /// reached, so the level becomes 1. The next sum of 300 exceeds 250, so the loop stops with
        /// bounds 100–300 and level 1. Once every level is reached, level equals the array length
        /// and the bounds are the last level's. An empty table gives level 0 with bounds 0–0.
        /// </summary>
        public UpgradeProgress GetProgress(PersistentProgressTracker data)
        {
            int level = 0;
            int pointsSum = 0;
            var ret = new UpgradeProgress();
            foreach (var lvl in progressLevels)
            {
                ret.levelMinXp = pointsSum;
                pointsSum += lvl.pointsNeeded;
                ret.levelMaxXp = pointsSum;
                if (pointsSum > data.totalPoints)
                    break;

                level++;
            }
            ret.currentLevel = level;
            return ret;
        }

        public int MaxXP()
        {
            int pointsSum = 0;
            foreach (var lvl in progressLevels)
            {
                pointsSum += lvl.pointsNeeded;
            }
            return pointsSum;
        }
    }

    [Serializable]
    public class PersistentProgressLevel
    {
        public const string ABILITY_UNLOCK = "ability";
        public const string CHARACTER_UNLOCK = "character";
        public const string MEMORIBILIA_UNLOCK = "memorabilia";
        public const string TRINKET_UNLOCK = "trinket";

        [XmlAttribute]
        public int pointsNeeded;

        [XmlAttribute]
        public string unlockType;
        [XmlAttribute]
        public string unlockKey;
    }
}
