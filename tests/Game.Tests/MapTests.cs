/*
 * Tests the map layer of a run: loading the level's map with its content, generating node state,
 * resolving event choices and their costs, rolling rewards, granting ability upgrades, script stat
 * changes, the choice-window slide, conversation triggers and a shelter night. Each test starts
 * from SessionTests.NewRun or TestGame.Start and then reads shared state through Profile,
 * SessionRuntime.instance and scene singletons. LoadMap and Choices are the helpers most tests
 * share, and Choices reloads the map on every call.
 */
using System.Linq;
using System.Reflection;
using CommandTerminal;
using NorviVan;
using NorviVan.Conversations;
using NorviVan.MapGraph;
using UnityEngine;
using Xunit;

public class MapTests
{
    /// <summary>The run's map as MapSetup loads it: the level's map with all MapContent, from the GameplayResources beside the ResourceManager.</summary>
    internal static LoadedMapData LoadMap()
    {
        TestGame.Start();
        // Reuses the GameplayResources singleton when one exists; otherwise it attaches one to the
        // ResourceManager's GameObject.
        var resources = SceneSingleton<GameplayResources>.instance ?? SceneSingleton<ResourceManager>.instance.gameObject.AddComponent<GameplayResources>();
        // The level comes from GameRules for the session's campaign node and takes a fresh
        // UnityRandomGenerator, yet the assertions below expect one fixed six-point map.
        var mapData = resources.GetLevelMapData(Profile.GetSession().GameRules.ChooseCampaignNodeLevel(Profile.GetSession().campaignNode, new UnityRandomGenerator()));
        return new LoadedMapData(mapData, mapData.content);
    }

    /// <summary>
    /// Branches are prepared against the session, so their number and content depend on it, for
    /// example one check per party member at locked_gate.
    /// </summary>
    static MapEventBranch[] Choices(GameSession session, string eventId) => LoadMap().content.GetEvent(eventId).PrepareChoices(session);

    [Fact]
    public void MapLoadsWithItsContentAndGeneratesTheMapState()
    {
        var session = SessionTests.NewRun();
        var map = LoadMap();
        Assert.Equal(new[] { "start", "store", "cache", "gate", "fight", "church" }, map.baseMapData.points.Select(p => p.id));
        Assert.NotNull(map.content.conversations.ItemById("store_talk"));
        // Generation sets each node's waypoint type and event, but leaves pool nodes as Unknown
        // with no event yet.
        var state = new MapGenerator().Generate(map.baseMapData, map.content, session);
        Assert.Equal(WaypointType.NONE, state.nodes["start"].waypointType);
        Assert.Equal("abandoned_store", state.nodes["store"].eventId);
        Assert.Equal(WaypointType.Combat, state.nodes["fight"].waypointType);
        Assert.Equal(WaypointType.Rest, state.nodes["church"].waypointType);
        Assert.Equal(WaypointType.Unknown, state.nodes["cache"].waypointType); // a pool node, filled on arrival
        // Filling the pool node on arrival assigns it an event from the content, which here is
        // supply_cache.
        MapGenerator.FillPoolNode(map.baseMapData.PointDict["cache"], state.nodes["cache"], session, map.content);
        Assert.Equal("supply_cache", state.nodes["cache"].eventId);

        // travel adds the path's time; the day turns over at midnight
        Assert.Equal(new[] { 30, 45 }, map.baseMapData.paths.Take(2).Select(p => p.travelTime));
        // Worked example: 23:40 on day 0 plus the first path's 30 minutes gives 00:10 on day 1.
        session.time = new MapTime(0, 23, 40);
        session.time.AddTime(map.baseMapData.paths[0].travelTime);
        Assert.Equal((1, "00:10"), (session.time.day, session.time.GetTimeFormat()));
    }

    [Fact]
    public void ChoiceCostsFlagsAndResult()
    {
        var session = SessionTests.NewRun();
        var choices = Choices(session, "abandoned_store");
        var trade = choices[0];
        Assert.Equal(2, choices.Length);
        // Affordability is checked before any cost is taken, as a player would see it.
        Assert.True(trade.CanAfford(session));
        // as WorldMapEventDisplayHandler handles the chosen branch
        ChoiceEventDisplay.ProcessChoiceSideffects(session, trade);
        WorldMapEventDisplayHandler.ProcessResourceCosts(session, trade.resourceCost);
        Assert.Equal(1, session.storyFlags["searched_store"]);
        Assert.Contains("We traded a meal with a scavenger for his fuel.", session.storyJournal.days.Last().records);
        // The cost has now been taken, leaving 4 food.
        Assert.Equal(4, session.resources.GetResourceValue("food"));
        var action = Assert.IsType<ResourceAcquisition>(trade.GetResultingAction(session));
        Assert.Equal(("fuel", 2), (action.awardResources[0].resource, action.awardResources[0].amount));
        // The second branch leads to no follow-up action.
        Assert.Null(choices[1].GetResultingAction(session));

        // Spending the last 4 food makes the trade unaffordable, while the second branch stays
        // affordable with none.
        session.resources.ChangeResoruceBy("food", -4);
        Assert.False(trade.CanAfford(session));
        Assert.True(choices[1].CanAfford(session));
    }

    [Fact]
    public void StatCheckPicksSuccessOrFailureByTheCharactersStat()
    {
        var session = SessionTests.NewRun();
        var choices = Choices(session, "locked_gate");
        // Each check's outcome is chosen by the acting character's stat.
        Assert.Equal(3, choices.Length); // one check for each party member, and "leave"
        var bat = session.teamMembers[0];
        // With power 6 the first check succeeds, and the session's event context records who made
        // it.
        bat.stats.SetStatValue("power", 6);
        Assert.Equal("locked_gate.forced", choices[0].GetResultingAction(session).id);
        Assert.Equal("cw.char_bat", session.eventContext.lastCharacter);
        // With power 2 the same branch gives the failure outcome.
        bat.stats.SetStatValue("power", 2);
        Assert.Equal("locked_gate.stuck", choices[0].GetResultingAction(session).id);
        Assert.Equal(2, Profile.GetSaveSlot().characterMetaProgress["cw.char_bat"].totalPoints); // a point for each check
    }

    [Fact]
    public void ResourceRewardIsRolledAndGiven()
    {
        var session = SessionTests.NewRun();
        var map = LoadMap();
        var cache = (ResourceAcquisition)map.content.GetEvent("supply_cache");
        // Reward chances are rolled first, then finalized against the session, save slot, map and
        // combat data, before the menu hands them out.
        var rewards = RewardGenerator.FinalizeRewardList(RewardGenerator.RollMapRewardProbabilities(cache.awardResources), session, Profile.GetSaveSlot(), map, GameData.instance.combatData);
        var menu = new GameObject("rewards").AddComponent<MapRewardMenu>();
        menu.ProcessRewards(rewards); // as a silent ResourceAcquisition gives them
        Object.Destroy(menu.gameObject);
        Assert.Equal(6, session.resources.GetResourceValue("food"));
    }

    [Fact]
    public void AbilityUpgradeUnlocksFirstThenMarksAnUpgradeOnce()
    {
        var session = SessionTests.NewRun();
        var bat = session.teamMembers[0];
        var reward = new Reward { resource = "abilityUpgrade", target = Reward.RewardTarget.CharacterId, targetId = "cw.char_bat" };
        // The first grant unlocks a new skill and marks nothing as pending.
        MapRewardMenu.GiveAbilityUpgradeReward(reward, silent: true);
        Assert.Contains("cw.bleeding_cut", bat.skills);
        Assert.Empty(bat.pendingUpgradableAbilities);

        // Later grants mark an existing skill as pending upgrade.
        MapRewardMenu.GiveAbilityUpgradeReward(reward, silent: true);
        Assert.Equal(new[] { "cw.strike" }, bat.pendingUpgradableAbilities);
        MapRewardMenu.GiveAbilityUpgradeReward(reward, silent: true);
        // A third grant finds cw.strike already pending, so the list gains no duplicate and the
        // total stays at 2.
        Assert.Equal(new[] { "cw.strike" }, bat.pendingUpgradableAbilities);
        Assert.Equal(2, bat.totalAbilityUpgrades);
    }

    [Fact]
    public void RandomUpgradeWithEveryUpgradePendingCostsNothing()
    {
        var bat = SessionTests.NewRun().teamMembers[0];
        var go = new GameObject("party tab");
        // Components added to an inactive GameObject get no Awake until it is activated, so the
        // tab needs no further scene setup.
        go.SetActive(false);
        var tab = go.AddComponent<NorviVan.UI.PartyWindowUnitTab>();
        // The private field is set through reflection.
        typeof(NorviVan.UI.PartyWindowUnitTab).GetField("currentCharacter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tab, bat); // as SetCharacter sets it
        bat.stats.SetStatValue("FREE_INSP", 10);
        // With every skill already pending, a random upgrade has nothing left to choose, so
        // FREE_INSP must stay at 10.
        bat.pendingUpgradableAbilities.AddRange(bat.skills);
        tab.OnRandomAbilityUpgrade();
        Assert.Equal(10, bat.stats.GetStatValue("FREE_INSP"));
        Object.Destroy(go);
    }

    [Fact]
    public void ScriptStatChangesRefreshTheHealthLimit()
    {
        var bat = SessionTests.NewRun().teamMembers[0];
        // Raising toughness by 1 for the whole party moves bat to 30 of 40 health.
        new Expression("ChangeStatAll('toughness', 1)").EvalObj(SessionRuntime.instance.ExpressionContext);
        Assert.Equal((30, 40), (bat.health, bat.maxHealth));
        // The variable is set on a copy so that pc is not added to the shared runtime context.
        var context = SessionRuntime.instance.ExpressionContext.Copy();
        context.SetVar("pc", bat);
        // Lowering toughness by 2 drops max health to 20, and current health is held to the new
        // maximum.
        new Expression("ChangeCharStat(pc, 'toughness', -2)").EvalObj(context);
        Assert.Equal((20, 20), (bat.health, bat.maxHealth));
    }

    [Fact]
    public void ChoiceWindowSlidesInToItsSetPlace()
    {
        TestGame.Start();
        new GameObject("input focus").AddComponent<InputFocusManager>();
        var go = new GameObject("choice");
        var menu = go.AddComponent<SimpleMenu>();
        menu.window = new GameObject("window", typeof(RectTransform));
        var slide = go.AddComponent<NorviVan.UI.MenuOverlaySlideSetup>();
        (slide.slideFrom, slide.slideTo) = (new Vector2(0, -500), new Vector2(100, 20));
        menu.OpenWithOverride(slide.OpenAnimation); // as ChoiceEventDisplay opens
        // Thirty stepped frames let the slide reach slideTo.
        for (int i = 0; i < 30; i++) FrameLoop.Step();
        Assert.Equal(new Vector2(100, 20), ((RectTransform)menu.window.transform).anchoredPosition);
        Object.Destroy(go);
    }

    [Fact]
    public void ConversationNeedsItsTriggerFlagAndParticipants()
    {
        var session = SessionTests.NewRun();
        var conversations = LoadMap().content.conversations;
        var engine = new ConversationEngine();
        // Before the searched_store flag is set, no conversation matches.
        Assert.Null(engine.TriggerEvent("idle_rumination", conversations, session, session.triggeredConversations));
        session.storyFlags["searched_store"] = 1;
        var talk = engine.TriggerEvent("idle_rumination", conversations, session, session.triggeredConversations);
        Assert.Equal("store_talk", talk.eventData.ID);
        // Every team member takes part in the triggered conversation.
        Assert.Equal(session.teamMembers, talk.participants);
        // A different trigger name matches nothing.
        Assert.Null(engine.TriggerEvent("combat", conversations, session, session.triggeredConversations));
        // Forcing the second member as first participant makes store_talk fail its participant
        // requirement.
        Assert.Null(engine.TriggerEvent("idle_rumination", conversations, session, session.triggeredConversations, p1Override: session.teamMembers[1]));
        // A conversation already in the triggered list is not offered again.
        Assert.Null(engine.TriggerEvent("idle_rumination", conversations, session, new() { "store_talk" }));
    }

    [Fact]
    public void ShelterFeedsWhoItCanAndTheDayEnds()
    {
        var session = SessionTests.NewRun();
        var (bat, shovel) = (session.teamMembers[0], session.teamMembers[1]);
        bat.health = 1;
        // Food is cut so the shelter cannot feed the whole party.
        session.resources.ChangeResoruceBy("food", -4);
        var shelter = new GameObject("safehouse").AddComponent<SafehouseDisplay>();
        // Gives Show a text component to write the description into.
        shelter.description = shelter.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        shelter.Show("night", (MapShelter)LoadMap().content.GetEvent("old_church"), SessionRuntime.instance, null);
        // Fed members regain half their max health (integer division), added to the 1 they had.
        Assert.Equal(1 + bat.maxHealth / 2, bat.health); // fed
        // Hungry members lose 40% of max health, rounded down by integer division.
        Assert.Equal(shovel.maxHealth - shovel.maxHealth * 40 / 100, shovel.health); // hungry
        Assert.Equal(0, session.resources.GetResourceValue("food"));
        Object.Destroy(shelter.gameObject);

        var days = session.storyJournal.days.Count;
        // The terminal command ends the day and moves time to 07:00 on day 1, opening a new
        // journal day.
        Terminal.Run("EndDay");
        Assert.Equal((1, "07:00"), (session.time.day, session.time.GetTimeFormat()));
        Assert.Equal(days + 1, session.storyJournal.days.Count);
        // The closing record goes into the day that was last before EndDay ran.
        Assert.Contains("The day is over.", session.storyJournal.days[days - 1].records);
    }
}
