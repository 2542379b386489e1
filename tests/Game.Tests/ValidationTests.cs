using System.IO;
using NorviVan;
using Xunit;
using Level = NorviVan.ContentValidator.ValidationAmount;

public class ValidationTests
{
    /// <summary>
    /// Every test needs the started game for GameData and the scene singletons.
    /// </summary>
    public ValidationTests() => TestGame.Start();

    [Fact]
    public void ShippedContentPassesTheGamesValidation()
    {
        // GameplayResources sits beside the ResourceManager in MapScene; the map is read and validated as the game does.
        var gameplay = SceneSingleton<ResourceManager>.instance.gameObject.AddComponent<GameplayResources>();
        // The component is destroyed afterwards so later tests do not see it on the shared
        // ResourceManager.
        try
        {
            var map = gameplay.GetLevelMapData("outskirts");
            var errors = new AccumulatingErrorReporter(null, IErrorReporter.Severity.Warning);
            // Strict: beyond the game's Full, the points' events and the encounter groups must exist.
            Assert.True(MapDataReader.Validate(map, Level.Strict, errors));
            Assert.True(CombatDataReader.Validate(GameData.instance.combatData, Level.Strict, errors));
        }
        finally { UnityEngine.Object.DestroyImmediate(gameplay); }
    }

    [Fact]
    public void BrokenMapFilesAreReported()
    {
        // Level.None loads without checking, so the duplicate id reaches Validate.
        var map = MapDataReader.LoadData(new StringReader("<MapData><points><point id='a' /><point id='a' /></points></MapData>"), Level.None);
        var errors = new AccumulatingErrorReporter();
        Assert.False(MapDataReader.Validate(map, Level.Full, errors));
        // The repeated point id yields exactly one error.
        Assert.Equal(1, errors.Count(IErrorReporter.Severity.Error));

        var content = MapDataReader.LoadMapContent(new StringReader(
            "<MapContent><events><event><choices><IndividualStatCheck><statCheck stat='luck' required='3' /></IndividualStatCheck></choices></event></events></MapContent>"), Level.None);
        errors = new AccumulatingErrorReporter();
        Assert.False(MapDataReader.Validate(content, Level.Full, errors));
        Assert.Equal(2, errors.Count(IErrorReporter.Severity.Error));   // event without id, unknown stat
    }
}
