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
        state.progression["kills"] = new AchievementProgress { count = 1L << 40 };
        state.survivorsEscaped.UnionWith(new[] { "ana", "bo" });
        var loaded = RoundTrip<AchievementState>(state, 53);
        Assert.Equal(1L << 40, loaded.progression["kills"].count);
        Assert.Equal(state.survivorsEscaped, loaded.survivorsEscaped);

        var emotions = new CharacterEmotionGroup();
        emotions.emotionalValues[Emotion.Fear] = new EmotionCounter();
        emotions.emotionalValues[Emotion.Fear].SetPointValue(-2);
        Assert.Equal(-2, RoundTrip<CharacterEmotionGroup>(emotions, 53).emotionalValues[Emotion.Fear].totalPoints);
    }

    [Fact]
    public void OlderSaveVersionSkipsLaterFields()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.WriteDict(new System.Collections.Generic.Dictionary<string, AchievementProgress> { ["kills"] = new AchievementProgress { count = 3 } });
        writer.Write(7); // what follows the achievements in a v51 slot
        stream.Position = 0;
        var reader = new BinaryReader(stream);
        var loaded = new AchievementState();
        loaded.Read(reader, 51); // survivorsEscaped came with v52
        Assert.Equal(3, loaded.progression["kills"].count);
        Assert.Empty(loaded.survivorsEscaped);
        Assert.Equal(7, reader.ReadInt32());
    }
}
