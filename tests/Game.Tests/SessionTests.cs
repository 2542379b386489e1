/*
 * Starts new runs the way the character menu does, and checks what they begin with and how
 * artifacts, rewards and meta progress behave. NewRun installs the given or a fresh SaveSlot at
 * profile index 0 and marks it as holding a running, non-empty run. It then prepares the
 * scenario's rules, merges any custom rules into them and initializes the runtime from both. Other
 * test classes call it too. Journal reads the log entries of the last journal day.
 */
using System.Linq;
using NorviVan;
using Xunit;

public class SessionTests
{
    /// <summary>A new run on a fresh slot, as CharacterSelectionMenu.NewGame starts it.</summary>
    internal static GameSession NewRun(string scenario = "cw.main", CampaignRules modifications = null, SaveSlot slot = null)
    {
        TestGame.Start();
        // Clearing the runtime keeps state from an earlier run out of this one.
        SessionRuntime.Clear();
        var data = GameData.instance.combatData;
        // Passing the same slot again keeps its meta progress and unlocks across runs, and
        // GetSaveSlot returns that installed slot.
        Profile.GetData().SetSession(0, slot ?? new SaveSlot());
        slot = Profile.GetSaveSlot();
        slot.session = new GameSession();
        slot.hasActiveRun = true;
        slot.empty = false;
        var rules = CampaignRules.PrepareScenario(data.scenarios.ItemById(scenario), data);
        if (modifications != null) rules.Merge(modifications); // the run setup shows the custom rules merged
        // The custom rules, or empty rules when none are given, are also passed on their own next
        // to the merged ones.
        SessionRuntime.instance.InitFromRules(rules, modifications ?? new CampaignRules());
        return slot.session;
    }

    static string[] Journal(GameSession session) => session.storyJournal.days.Last().rawRecords.Select(r => r.logEntry).ToArray();

    [Fact]
    public void NewRunStartsFromTheScenario()
    {
        var session = NewRun();
        Assert.Equal(new[] { "cw.char_bat", "cw.char_shovel" }, session.teamMembers.Select(m => m.combatID));
        Assert.Equal(new[] { 0, 1 }, session.ActivePartyMembers.Select(m => m.rolePosition));
        Assert.Equal(5, session.resources.GetResourceValue("food"));
        Assert.Equal(3, session.resources.GetResourceValue("fuel"));
        Assert.Equal("outskirts", session.campaignNode);
        Assert.Equal(new[] { "cw.lucky_charm" }, session.artifacts.Select(a => a.id));
        Assert.Equal(0, session.trinketPoints); // start artifacts cost no trinket points
        Assert.Contains("Bat set out with nothing but a baseball bat.", Journal(session));
        Assert.Contains("Shovel set out on the journey.", Journal(session));
        // Starting the run marks its members as encountered in the slot's codex.
        Assert.True(Profile.GetSaveSlot().survivorCodex.GetState("cw.char_shovel").encountered);
    }

    [Fact]
    public void ArtifactsAreAddedOnceAndRewardedWithinTheScore()
    {
        var session = NewRun();
        var runtime = SessionRuntime.instance;
        Assert.False(runtime.AddArtifact("cw.lucky_charm")); // already held
        Assert.False(runtime.AddArtifact("no_such_artifact"));
        var artifactReward = new Reward { resource = "artifact", score = 3 };
        var data = GameData.instance.combatData;
        // With the only artifact already held, the artifact reward finalizes to nothing. Once the
        // artifacts are cleared, it yields cw.lucky_charm.
        Assert.Empty(RewardGenerator.FinalizeRewardList(new() { artifactReward }, session, Profile.GetSaveSlot(), null, data));

        session.artifacts.Clear();
        var reward = Assert.Single(RewardGenerator.FinalizeRewardList(new() { artifactReward }, session, Profile.GetSaveSlot(), null, data));
        Assert.Equal("cw.lucky_charm", reward.name);
        Assert.True(runtime.AddArtifact(reward.name));
        // An artifact added as a reward costs TRINKET_SCORES[1] trinket points, taking the total
        // from 0 below zero.
        Assert.Equal(-CampaignRules.TRINKET_SCORES[1], session.trinketPoints);

        var map = MapTests.LoadMap();
        var loot = map.content.GetPossibleRewards("combat_loot");
        // Twenty rolls of combat_loot at score 2 must each give only food or fuel, 2 in all, which
        // checks the score bound over many random draws.
        for (int i = 0; i < 20; i++)
        {
            var rewards = RewardGenerator.GenerateRewardsRandomScore(loot, 2, session, Profile.GetSaveSlot(), map, data);
            Assert.All(rewards, r => Assert.Contains(r.resource, new[] { "food", "fuel" }));
            Assert.Equal(2, rewards.Sum(r => r.amount));
        }
    }

    [Fact]
    public void MetaProgressUnlocksByLevelOnlyInUnlockingRuns()
    {
        var slot = new SaveSlot();
        NewRun(slot: slot);
        var runtime = SessionRuntime.instance;
        // Two points in one run unlock nothing at the next start, and that start resets
        // currentRunGain to 0.
        runtime.IncreaseCharacterMetaProgress("cw.char_bat", 2);
        NewRun(slot: slot);
        Assert.Empty(slot.trinketUnlocks);
        Assert.Equal(0, slot.characterMetaProgress["cw.char_bat"].currentRunGain);

        // One more point brings the total to 3, and the following start unlocks cw.lucky_charm.
        SessionRuntime.instance.IncreaseCharacterMetaProgress("cw.char_bat", 1);
        NewRun(slot: slot);
        Assert.Equal(new[] { "cw.lucky_charm" }, slot.trinketUnlocks);

        SessionRuntime.instance.IncreaseCharacterMetaProgress("cw.char_bat", 3);
        // Three more points, 6 in all, reach the first level of old_photos but not the second.
        SessionRuntime.instance.SyncUnlockedCharacterMemoribilia(GameData.instance.combatData, MapTests.LoadMap().content);
        Assert.NotNull(slot.GetMemoribiliaState("old_photos", 1));
        Assert.Null(slot.GetMemoribiliaState("old_photos", 2));

        NewRun(modifications: new CampaignRules { customMode = true }, slot: slot);
        // In a custom-mode run these 5 points are not added, so the total stays at 6.
        SessionRuntime.instance.IncreaseCharacterMetaProgress("cw.char_bat", 5);
        Assert.Equal(6, slot.characterMetaProgress["cw.char_bat"].totalPoints);
    }

    [Fact]
    public void InspirationForARandomMemberIsScaledByTrainingUnlessMarkedNoScale()
    {
        var session = NewRun();
        // With TRAINING at 1, the scaled stat increase goes from 1 to 2, while inspirationNoScale
        // stays at 1.
        foreach (var pc in session.teamMembers) pc.stats.SetStatValue("TRAINING", 1);
        var rewards = RewardGenerator.FinalizeRewardList(new()
        {
            new Reward { resource = "statIncrease", amount = 1, target = Reward.RewardTarget.RandomTeamMember },
            new Reward { resource = "inspirationNoScale", amount = 1, target = Reward.RewardTarget.RandomTeamMember },
        }, session, Profile.GetSaveSlot(), null, GameData.instance.combatData);
        Assert.Equal(new[] { 2, 1 }, rewards.Select(r => r.amount));
    }
}
