/*
 * Holds achievement progress and escaped survivors and moves them through a versioned binary save,
 * with Read and Write keeping matching field order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NorviVan.Achievements {
  public class AchievementState : IIxnenexSerializable {
    public Dictionary<string, AchievementProgress> progression = new();
    public HashSet<string> survivorsEscaped = new();
    /// <summary>
    /// Read and Write do not touch this field, so counts kept here do not survive a save and
    /// reload.
    /// </summary>
    public Dictionary<AchieveType, long> tempCounters = new();

    public void Read(BinaryReader reader, int saveVer) {
      progression = reader.ReadSerializableDict<string, AchievementProgress>(saveVer, 4096);
      if (saveVer >= 52) {
        survivorsEscaped = new HashSet<string>(reader.ReadSimpleArray<string>(saveVer, 128));
      }
    }

    public void Write(BinaryWriter writer) {
      writer.WriteDict(progression);
      writer.WriteSimpleArray(survivorsEscaped.ToArray(), maxElements: 128);
    }
  }
}
