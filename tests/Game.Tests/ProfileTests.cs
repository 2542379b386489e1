/*
 * Exercises saving and loading through the profile. A running slot is written and read back byte
 * for byte, and slot files are written by hand to take each version path of the reader. A bad
 * profile file is moved aside, settings make a round trip, and an achievement stat is fed by
 * damage events. The tests share files in TestGame's data folder, so those that change shared
 * state put it back. Bytes collects what a writer delegate emits as a byte array.
 */
using System;
using System.IO;
using System.Linq;
using NorviVan;
using NorviVan.Achievements;
using Steamworks;
using Xunit;

public class ProfileTests
{
    public ProfileTests() => TestGame.Start();

    static string DataFile(string name) => Path.Combine(TestGame.DataFolder, name);

    static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        // Disposing the writer flushes it before ToArray, which still works on a closed
        // MemoryStream.
        using (var writer = new BinaryWriter(stream)) write(writer);
        return stream.ToArray();
    }

    [Fact]
    public void SlotWithRunningSessionIsSavedAndLoadedBackEqual()
    {
        // A new run on slot 2, started as the character menu starts one, on the generated outskirts map.
        var profile = Profile.getInstance();
        // The steps after PrepareNewSlot follow a new game, so the saved slot holds a generated
        // map state and a visited node.
        profile.PrepareNewSlot(2);
        var slot = profile.activeSlot;
        slot.session = new GameSession();
        slot.hasActiveRun = true;
        slot.runCount++;
        SessionRuntime.Clear();
        SessionRuntime.instance.InitFromRules(GameData.instance.combatData.scenarios.ItemById("cw.main"));
        var resources = SceneSingleton<GameplayResources>.instance ?? SceneSingleton<ResourceManager>.instance.gameObject.AddComponent<GameplayResources>();
        var map = resources.GetLevelMapData("outskirts");
        slot.session.loadedMapName = "outskirts";
        slot.session.mapState = new MapGenerator().Generate(map, map.content, slot.session);
        slot.session.mapState.nodes["start"].visited = true;
        slot.session.storyFlags["searched_store"] = 1L << 33;
        // Save(true) writes the slot file read below as session_2.sav, as well as the profile
        // file.
        profile.Save(true);
        Assert.True(profile.LoadImpl()); // the profile file with the slot descriptions
        Assert.True(profile.data.sessionDescriptions[2].hasActiveRun);

        // The loaded slot is a new SaveSlot object, as NotSame below confirms.
        Assert.Equal(Profile.SaveLoadResult.Ok, profile.LoadSession(2, false));
        SessionRuntime.Clear(); // the runtime follows the loaded session, as after the main menu's load
        SessionRuntime.instance.SetupGameRules();
        var loaded = Profile.GetSaveSlot();
        Assert.NotSame(slot, loaded);
        Assert.Equal(new[] { "cw.char_bat", "cw.char_shovel" }, loaded.session.teamMembers.Select(m => m.combatID));
        Assert.Equal(5, loaded.session.resources.GetResourceValue("food"));
        Assert.Equal("cw.lucky_charm", loaded.session.artifacts.Single().id);
        Assert.True(loaded.session.mapState.nodes["start"].visited);
        Assert.NotEmpty(loaded.session.storyJournal.days.SelectMany(d => d.rawRecords));
        // Writing the loaded slot must give exactly the bytes on disk, so every field read is
        // written back in the same order and width.
        Assert.Equal(File.ReadAllBytes(DataFile("session_2.sav")), Bytes(loaded.WriteWithVersion));
    }

    [Fact]
    public void SlotOfAnotherVersionTakesItsReadersPath()
    {
        var profile = Profile.getInstance();
        // Writes session_1.sav as a version number followed by the given bools, then loads slot 1
        // with or without force.
        Profile.SaveLoadResult Load(int version, bool force, params bool[] body)
        {
            File.WriteAllBytes(DataFile("session_1.sav"), Bytes(w => { w.Write(version); foreach (var b in body) w.Write(b); }));
            return profile.LoadSession(1, force);
        }
        // A version above the current one is TooNew even with force, and a negative one is
        // OtherError.
        Assert.Equal(Profile.SaveLoadResult.TooNew, Load(ProfileData.CURRENT_SAVE_FILE_VERSION + 1, true));
        Assert.Equal(Profile.SaveLoadResult.OtherError, Load(-1, true));
        // Without force, RUN_WIPE gives RunTooOld and SAVE_WIPE_VERSION gives TooOld. With force,
        // the wiped version loads Ok as an empty slot.
        Assert.Equal(Profile.SaveLoadResult.RunTooOld, Load(ProfileData.RUN_WIPE, false));
        Assert.Equal(Profile.SaveLoadResult.TooOld, Load(ProfileData.SAVE_WIPE_VERSION, false));
        Assert.Equal(Profile.SaveLoadResult.Ok, Load(ProfileData.SAVE_WIPE_VERSION, true));
        Assert.True(profile.activeSlot.empty);
        // A v23 slot is its "empty" flag alone (and "not empty" meant a run): no later field is read.
        Assert.Equal(Profile.SaveLoadResult.Ok, Load(23, true, true));
        Assert.False(profile.activeSlot.hasActiveRun);
        // A false flag here claims a run that a v23 slot carries no data for, so the load fails.
        Assert.Equal(Profile.SaveLoadResult.OtherError, Load(23, true, false));
        SessionRuntime.Clear(); // a new one comes with the session that this empty slot gets on first use
    }

    [Fact]
    public void BadProfileFileIsRefusedAndBackedUp()
    {
        var profile = Profile.getInstance();
        var file = DataFile("sessions.sav");
        // Backups already present are counted, so the check at the end sees only the two made
        // here.
        var backups = Directory.GetFiles(TestGame.DataFolder, "sessions.sav*.bad_bak").Length;
        foreach (var version in new[] { ProfileData.CURRENT_SAVE_FILE_VERSION + 1, ProfileData.CURRENT_SAVE_FILE_VERSION })
        {
            // A version above current is refused outright, and the current version with no body
            // runs out of bytes.
            File.WriteAllBytes(file, BitConverter.GetBytes(version)); // too new, or cut short
            Assert.False(profile.LoadImpl());
            ((DesktopPlatform)profile.platformInterface).BackupBadSave();
            // BackupBadSave moves sessions.sav aside under a .bad_bak name, so the file is gone
            // after each pass.
            Assert.False(File.Exists(file));
        }
        Assert.Equal(backups + 2, Directory.GetFiles(TestGame.DataFolder, "sessions.sav*.bad_bak").Length);
    }

    [Fact]
    public void SettingsAreWrittenAndReadBack()
    {
        var profile = Profile.getInstance();
        var settings = Profile.GetSettings();
        // The bytes from before any change are kept, so the settings can be restored at the end.
        var before = Bytes(settings.WriteWithVersion);
        settings.musicVolume = 0.25f;
        settings.PrefferedInputMode = Settings.InputMode.MouseOnly;
        settings.cursorStyle = NorviVan.UI.CursorScaler.PreferredCursorMode.Software;
        settings.displayOptions.width = 1280;
        settings.cameraMovement = false;
        settings.statusEffectGroupSide = Settings.StatusEffectPanelSide.Same;
        settings.allEffectsGroup = true;
        profile.Save(true);

        var loaded = profile.LoadSettings();
        Assert.Equal(Settings.InputMode.MouseOnly, loaded.PrefferedInputMode);
        // MouseOnly input turns ShowButtonHints off on the loaded settings.
        Assert.False(loaded.ShowButtonHints);
        // Comparing the written bytes covers every field, including those set above without their
        // own assert.
        Assert.Equal(Bytes(settings.WriteWithVersion), Bytes(loaded.WriteWithVersion));
        settings.ReadWithWithVersion(new BinaryReader(new MemoryStream(before))); // as the other tests had them
    }

    [Fact]
    public void TrackerCountsDamageAndUnlocksOnSteam()
    {
        // All achievement stats are reset, so progress from earlier tests does not count here.
        Profile.getInstance().platformInterface.ResetAchievments(PlatformInterface.StatGroup.All);
        var slot = new SaveSlot();
        AchievementTracker.instance.Setup(slot);
        var units = GameData.instance.combatData.units;
        var bat = new CombatUnit(0, 10) { config = units.ItemById("cw.char_bat") };
        var zombie = new CombatUnit(1, 10) { config = units.ItemById("cw.zombie_1") };
        // Hit sends a damage event from bat on the zombie through the global observer, with the
        // uncapped amount equal to the amount.
        void Hit(int amount) => ObserverEngineG.SendEvent(bat, new UnitDamageDoneEvent(zombie, amount) { uncappedAmount = amount, call = new AbilityInvocation(null, bat) });

        Hit(150);
        Hit(100); // the best hit counts, not the sum
        // After hits of 150 and 100, the stat holds 150 and the achievement is still locked.
        Assert.Equal(150, SteamUserStats.stats["astat_decisive_pumeling"]);
        Assert.False(SteamUserStats.achievements.ContainsKey("ach_decisive_pumeling"));
        Hit(250);
        // A hit of 250 is stored as 200, and that unlocks the achievement.
        Assert.Equal(200, SteamUserStats.stats["astat_decisive_pumeling"]);
        Assert.True(SteamUserStats.achievements["ach_decisive_pumeling"]);
        // The slot's own progression records the same 200.
        Assert.Equal(200, slot.achievements.progression["decisive_pumeling"].count);
        UnityEngine.Object.DestroyImmediate(AchievementTracker.instance.gameObject); // no listener left for the other tests' combats
    }
}
