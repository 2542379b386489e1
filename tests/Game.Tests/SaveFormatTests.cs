/*
 * Checks the binary save format of single serializable parts. Values make a round trip through
 * Write and Read, an older save version stops before fields added later, and combat data files
 * merge by id. RoundTrip writes an object and reads it into a fresh instance at the given version.
 * It then asserts the reader consumed exactly the bytes written, so a field written but not read,
 * or read but not written, fails the test.
 */
using System;
using System.IO;
using NorviVan;
using NorviVan.Achievements;
using NorviVan.Conversations;
using Xunit;

public class SaveFormatTests
{
    static T RoundTrip<T>(IIxnenexSerializable saved, int saveVer) where T : IIxnenexSerializable, new()
    {
        var stream = new MemoryStream();
        saved.Write(new BinaryWriter(stream));
        stream.Position = 0;
        var reader = new BinaryReader(stream);
        var loaded = new T();
        loaded.Read(reader, saveVer);
        Assert.Equal(stream.Length, stream.Position);
        return loaded;
    }

    [Fact]
    public void AchievementsAndEmotionsReadBackAsWritten()
    {
        var state = new AchievementState();
        // 1L << 40 needs more than 32 bits, so the count must make the round trip as a 64-bit
        // value.
        state.progression["kills"] = new AchievementProgress { count = 1L << 40 };
        state.survivorsEscaped.UnionWith(new[] { "ana", "bo" });
        var loaded = RoundTrip<AchievementState>(state, 53);
        Assert.Equal(1L << 40, loaded.progression["kills"].count);
        Assert.Equal(state.survivorsEscaped, loaded.survivorsEscaped);

        var emotions = new CharacterEmotionGroup();
        emotions.emotionalValues[Emotion.Fear] = new EmotionCounter();
        // A negative point value must come back as written.
        emotions.emotionalValues[Emotion.Fear].SetPointValue(-2);
        Assert.Equal(-2, RoundTrip<CharacterEmotionGroup>(emotions, 53).emotionalValues[Emotion.Fear].totalPoints);
    }

    [Fact]
    public void OlderSaveVersionSkipsLaterFields()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // The stream is laid out by hand as a v51 slot: the progression dictionary, then the int
        // of the next field.
        writer.WriteDict(new System.Collections.Generic.Dictionary<string, AchievementProgress> { ["kills"] = new AchievementProgress { count = 3 } });
        writer.Write(7); // what follows the achievements in a v51 slot
        stream.Position = 0;
        var reader = new BinaryReader(stream);
        var loaded = new AchievementState();
        loaded.Read(reader, 51); // survivorsEscaped came with v52
        Assert.Equal(3, loaded.progression["kills"].count);
        Assert.Empty(loaded.survivorsEscaped);
        // Reading 7 next shows that Read at version 51 stopped right after the dictionary.
        Assert.Equal(7, reader.ReadInt32());
    }

    [Fact]
    public void CombatDataFilesMergeWithReplaceAndModify()
    {
        // As GameData merges the files of a folder, each read with its own source.
        static CombatData Load(string path, string xml) => CombatDataReader.LoadData(new StringReader(xml), ContentValidator.ValidationAmount.Partial, false,
            new PluginObjectDefault { id = path, source1 = new PluginObjSourceItem { path = path }, source2 = new PluginObjSourceItem { path = path } });
        // Each load gets a default object whose id and both source paths are the file's path, so
        // merged units show which file they came from.
        var data = new CombatData();
        data.Merge(Load("units", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "content/Assets/GameData/CombatCommon/Units.xml"))));
        // Modify changes only the given field of the existing unit. Replace swaps in the new unit,
        // which drops its skills.
        data.Merge(Load("mod", @"<CombatData><units>
            <CombatUnitConfig id=""cw.char_bat"" overrideAmount=""Modify""><maxHealthOverride>20</maxHealthOverride></CombatUnitConfig>
            <CombatUnitConfig id=""cw.char_shovel"" overrideAmount=""Replace""><maxHealthOverride>30</maxHealthOverride></CombatUnitConfig>
            </units></CombatData>"));

        var bat = data.units.ItemById("cw.char_bat");
        Assert.Equal(20, bat.maxHealthOverride);
        Assert.Equal(new[] { "cw.strike", "cw.bleeding_cut" }, bat.skills); // kept from the first file
        // After Modify, source1 stays with the first file and source2 names the modifying one.
        Assert.Equal(("units", "mod"), (bat.source1.path, bat.source2.path));
        var shovel = data.units.ItemById("cw.char_shovel");
        Assert.Equal((30, null), (shovel.maxHealthOverride, shovel.skills));
        // The count is still three because the merge only changed two existing units.
        Assert.Equal(3, data.unitList.Length);

        // Adding an existing id without an override, or modifying an id that does not exist,
        // throws InvalidDataException. The first message names the id.
        var refused = Assert.Throws<InvalidDataException>(() => data.Merge(Load("dup", @"<CombatData><units><CombatUnitConfig id=""cw.zombie_1"" /></units></CombatData>")));
        Assert.Contains("cw.zombie_1", refused.Message);
        Assert.Throws<InvalidDataException>(() => data.Merge(Load("dup", @"<CombatData><units><CombatUnitConfig id=""cw.none"" overrideAmount=""Modify"" /></units></CombatData>")));
    }
}
