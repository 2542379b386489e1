using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorviVan;
using Xunit;
using Level = NorviVan.ContentValidator.ValidationAmount;

public class CombatTests
{
    public CombatTests() => TestGame.Start();

    static CombatData Data => GameData.instance.combatData;

    // Set up as CombatSetup and CombatUIInteractions do, without the UI: built-in handlers, the encounter, the turns.
    static CombatRunner Runner(CombatEncounter encounter)
    {
        var r = new CombatRunner { data = Data, random = new TestSequentialGenerator(), fullAI = true, aiEnabled = true };
        CombatAbilityHandlers.RegisterAllBuiltinHandlers(r);
        r.Reset();
        r.LoadEncounter(encounter);
        r.InitTurns();
        r.StartCombat(false);
        return r;
    }

    // UiCombatRunner.Update without the clock: animations, then ticks, ending once a side is empty.
    static CombatRunner.CombatResultType RunToEnd(CombatRunner r)
    {
        CombatEndedEvent ended = null;
        r.events.AddListener<CombatEndedEvent>((o, ev) => ended = ev);
        for (int steps = 0; ended == null && steps < 10000; steps++)
        {
            if (r.ProcessAnimationEvents(-1)) continue;
            if (r.OneSideEmpty()) r.EndBasedOnRemainingUnits();
            else r.TryProcessTickAndAdvance();
        }
        Assert.NotNull(ended);
        return ended.result.type;
    }

    [Fact]
    public void EncounterFoughtByAiOnBothSidesEndsInVictory()
    {
        var r = Runner(Data.encounters.ItemById("cw.enc_zombie"));
        Assert.Equal(new[] { 2, 1 }, new[] { r.UnitsAtSide(0), r.UnitsAtSide(1) });
        Assert.Equal(CombatRunner.CombatResultType.Win, RunToEnd(r));
        Assert.Equal(2, r.UnitsAtSide(0));
    }

    [Fact]
    public void FileEncounterBleedTicksAndEndsWithATearAndStrikeDealsItsAmount()
    {
        // Assets/Encounters/zombie_ambush, read as CombatSetup reads it: the second zombie starts with bleed 2,
        // which ticks already on the start's tick 0.
        var r = Runner(CombatSetup.GetEncounter("zombie_ambush", Data));
        CombatUnit first = r.UnitAtPos(1, 0), bleeding = r.UnitAtPos(1, 1);
        int full = bleeding.maxHealth;
        Assert.Equal((full - 1, 1L), (bleeding.health, bleeding.StatusAmount("bleed")));
        r.FullyProcessTick();
        Assert.Equal((full - 1 - 1 - 2, 0L), (bleeding.health, bleeding.StatusAmount("bleed")));
        r.FullyProcessTicks(3);
        Assert.Equal(full - 4, bleeding.health);

        var bat = r.SpawnUnit("cw.char_bat", 0, -1, false);
        r.DoMove(bat, "cw.strike", outOfTurn: true, targets: new List<CombatUnit> { first });
        r.FullyProcessTicks(4);
        Assert.Equal(first.maxHealth, first.health);
        r.FullyProcessTicks(2);
        Assert.Equal(first.maxHealth - 4, first.health);
    }

    // One bat against four zombies.
    static CombatEncounter Horde() => new CombatEncounter
    {
        leftSide = new[] { new CombatUnitSetup { typeID = "cw.char_bat", position = 0 } },
        rightSide = new[] { 0, 1, 2, 3 }.Select(p => new CombatUnitSetup { typeID = "cw.zombie_1", position = p }).ToArray(),
    };

    [Fact]
    public void DefeatWhenThePlayerSideFalls()
    {
        var r = Runner(Horde());
        Assert.Equal(CombatRunner.CombatResultType.Loose, RunToEnd(r));
        Assert.Equal(0, r.UnitsAtSide(0));
    }

    [Fact]
    public void AiChoosesTargetsByPreference()
    {
        var r = Runner(Horde());
        CombatUnit bat = r.UnitAtPos(0, 0), hurt = r.UnitAtPos(1, 1);
        var strike = Data.AbilityById["cw.strike"];
        r.DamageUnit(hurt, 5);
        Assert.Equal(new[] { hurt }, UnitAI.ChooseTargets(r, bat, strike, TargetPreference.MinHealth));
        var byScore = UnitAI.ChooseTargets(r, bat, strike, TargetPreference.MaxScore, new Expression("TARGET2.health"));
        Assert.Single(byScore);
        Assert.NotEqual(hurt, byScore[0]);
    }

    static int Errors(string abilities, Level level)
    {
        var errors = new AccumulatingErrorReporter();
        CombatDataReader.LoadData(new StringReader($"<CombatData><abilities>{abilities}</abilities></CombatData>"), level, true, null, errors);
        return errors.Count(IErrorReporter.Severity.Error);
    }

    [Fact]
    public void ValidatorRefusesBrokenAbilities()
    {
        const string ok = "<CombatAbility id='t.ok'><targets>Enemy</targets><delay>5</delay><amount>4</amount><attack><Do id='Damage' /></attack></CombatAbility>";
        const string noDelay = "<CombatAbility id='t.nodelay'><targets>Enemy</targets><attack><Do id='Damage' /></attack></CombatAbility>";
        const string unknownEffect = "<CombatAbility id='t.status'><delay>5</delay><hit><Do id='StatusEffect' name='nosuch' /></hit></CombatAbility>";
        const string unknownHandler = "<CombatAbility id='t.call'><delay>5</delay><attack><Do id='Explode' /></attack></CombatAbility>";
        Assert.Equal(0, Errors(ok, Level.Strict));
        Assert.Equal(1, Errors(noDelay, Level.Full));
        Assert.Equal(1, Errors(unknownEffect, Level.Full));
        Assert.Equal(0, Errors(unknownHandler, Level.Full));   // handler names are checked from Runtime on
        Assert.Equal(1, Errors(unknownHandler, Level.Runtime));
        // Without a reporter, the game's default, the first error throws.
        Assert.Throws<InvalidDataException>(() => CombatDataReader.LoadData($"<CombatData><abilities>{noDelay}</abilities></CombatData>"));
    }
}
