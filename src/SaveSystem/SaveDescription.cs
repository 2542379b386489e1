/*
 * Holds the summary of one save slot that the slot picker shows, and serializes it as a flat
 * sequence of fields. Times are stored as tick counts, and money and fresh are not part of the
 * byte layout.
 */
using System;
using System.IO;

namespace NorviVan
{
    // Описание сохранения для выбора сейва персонажа
    public class SaveDescription : IIxnenexSerializable
    {
        public bool empty = true;
        public long money;
        public bool hasActiveRun = true;
        public TimeSpan playTime = TimeSpan.Zero;
        public DateTime lastModification = DateTime.MinValue;
        public bool fresh;
        public float progress = -1;
        public string descriptionMessage = "";

        public void Read(BinaryReader reader, int saveVer)
        {
            empty = reader.ReadBoolean();
            // The flag is read through a helper that is also given the empty flag and whether the
            // file is at least version V24.
            hasActiveRun = reader.ReadBooleanCond(!empty, saveVer >= ProfileData.Version.V24);
            playTime = new TimeSpan(reader.ReadInt64());
            lastModification = new DateTime(reader.ReadInt64());
            progress = reader.ReadSingle();
            descriptionMessage = reader.ReadString();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(empty);
            writer.Write(hasActiveRun);
            writer.Write(playTime.Ticks);
            writer.Write(lastModification.Ticks);
            writer.Write(progress);
            writer.Write(descriptionMessage);
        }
    }
}
