/*
 * Prepares a combat scene from a static one-shot configuration, starts the fight, and later copies
 * combat results back into the persistent session. A caller fills the static nextConfig before the
 * scene loads. Start reads it, loads encounters by id or from XML text assets, and resets it so
 * the next scene starts from defaults. Session characters become combat units with copied stats.
 * After the fight, their permanent stat changes, health, role and artifact counters flow back into
 * the session. CombatStats gathers player-side health figures and serializes only the party member
 * ids.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using NorviVan.UI;

namespace NorviVan
{
    public class CombatSetup : MonoBehaviour
    {
        /// <summary>
        /// One-shot request for the next combat scene. notEmpty marks a filled-in config: the
        /// default struct has it false, and Start then falls back to defaultEncounter.
        /// </summary>
        public struct SetupConfig
        {
            public bool notEmpty;
            public bool onlyEnemies;
            public string encounter;
            public string playerEncounter;
            public string modifiers;
            public string background;
            public bool fullyCustomSetup;
            public CombatPrepareCallback setupCallback;
            public delegate void CombatPrepareCallback(CombatRunner runner);
        }
        /// <summary>
        /// Written by whoever opens the combat scene and consumed by the next Start, which resets
        /// it to the default value on both its early-return and normal paths.
        /// </summary>
        public static SetupConfig nextConfig;

        /// <summary>
        /// Encounter id or path used when no config was supplied; when it is null, test units are
        /// spawned instead.
        /// </summary>
        public string defaultEncounter;
        private UiCombatRunner uiRunner;

        public void Start()
        {
            var config = nextConfig;
            var ui = GetComponent<NorviVan.UI.CombatUIInteractions>();
            this.uiRunner = ui.runner.io;
            // A fixed background is loaded first so the scene has one in every case; a background
            // from the config replaces it later.
            uiRunner.LoadBackground("CentralMarket");

            CombatData data = uiRunner.runner.data;

            if (config.notEmpty)
            {
                if (config.setupCallback != null)
                {
                    // The callback gets the runner before any encounter is loaded. With
                    // fullyCustomSetup it is the whole setup and Start returns here, so turn
                    // initialisation, the combat start and the time-scale reset are left to the
                    // callback.
                    config.setupCallback(uiRunner.runner);
                    nextConfig = new SetupConfig();
                    if (config.fullyCustomSetup)
                    {
                        return;
                    }
                }

                // The base encounter comes first. playerEncounter is merged in with the flag true,
                // and modifiers are combined on top, each resolved by id or asset path through
                // GetEncounter. Both later steps are skipped when the base failed to load.
                if (config.encounter != null)
                {
                    CombatEncounter encounter = GetEncounter(config.encounter, data);
                    if (!string.IsNullOrEmpty(config.playerEncounter))
                    {
                        if (encounter != null)
                            encounter = encounter.Merge(GetEncounter(config.playerEncounter, data), true);
                    }
                    if (encounter != null && config.modifiers != null)
                        encounter = encounter.Combine(GetEncounter(config.modifiers, data));
                    // A null encounter only logs a warning; turns are still initialised and combat
                    // still starts.
                    if (encounter != null)
                        uiRunner.runner.LoadEncounter(encounter, config.onlyEnemies);
                    else
                        Debug.LogWarning($"Failed to load encounter '{config.encounter}'");
                }
                if (!string.IsNullOrEmpty(config.background))
                {
                    uiRunner.LoadBackground(config.background);
                }
            }
            else
            {
                if (defaultEncounter != null)
                {
                    CombatEncounter encounter = GetEncounter(defaultEncounter, data);
                    if (encounter != null)
                        uiRunner.runner.LoadEncounter(encounter);
                }
                else
                    fillTestUnits();
            }

            nextConfig = new SetupConfig();

            // Turns are initialised before StartCombat, which is deferred to the next frame below.
            ui.runner.InitTurns(true);

            // Delay start by one frame
            Util.RunNext(this, () => ui.runner.StartCombat(true));

            Time.timeScale = 1.0f;
        }

        /// <summary>
        /// Fallback when there is no encounter: a bat on side 0 and an AI-driven zombie on side 1,
        /// then positions are laid out for the spawned units.
        /// </summary>
        public void fillTestUnits()
        {
            Debug.Log("fill test units");
            uiRunner.runner.SpawnUnit("cw.char_bat", 0);
            uiRunner.runner.SpawnUnit("cw.zombie_1", 1).aiEnabled = true;
            uiRunner.InitPositions();
        }

        /// <summary>
        /// Looks up through the global GameData combat data rather than the runner's own data, and
        /// passes onlyEnemies as true.
        /// </summary>
        public void LoadEncounterEnemies(string path)
        {
            CombatEncounter encounter = GetEncounter(path, SingletonTemplate<GameData>.instance.combatData);
            uiRunner.runner.LoadEncounter(encounter, true);

        }
        /// <summary>
        /// Any parse exception is logged and turned into null, so callers check for null instead of
        /// catching.
        /// </summary>
        public static CombatEncounter LoadEncounterFromXml(TextReader textReader)
        {
            try
            {
                CombatEncounter encounter = CombatEncounterReader.LoadData(textReader);

                return encounter;
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to parse encounter description. {e}");
                return null;
            }
        }

        /// <summary>
        /// Paths are relative to Assets/Encounters; a missing text asset yields null without
        /// logging.
        /// </summary>
        static CombatEncounter LoadEncounter(string path)
        {
            var resources = SceneSingleton<ResourceManager>.instance;
            TextAsset outText = resources.GetTextAsset("Assets/Encounters/" + path);
            if (outText != null)
                return LoadEncounterFromXml(new StringReader(outText.text));
            else
                return null;
        }
        /// <summary>
        /// Encounters defined in combat data take priority. Only an unknown id is treated as an
        /// asset path, and that path is parsed from XML again on every call because the result is
        /// not stored.
        /// </summary>
        public static CombatEncounter GetEncounter(string path, CombatData combatData)
        {
            CombatEncounter existing = combatData.encounters.ItemById(path);
            if (existing != null)
                return existing;

            var encounter = LoadEncounter(path);
            return encounter;
        }

        /// <summary>
        /// Stats are copied, so in-combat changes stay on the unit until SyncStateFromCombatToMap
        /// carries the permanent ones back. UpdateFromStats sets maxHealth from toughness, so
        /// toughness 4 gives 40. The unit's abilities are replaced only when the character has at
        /// least one skill; otherwise the unit keeps what it had.
        /// </summary>
        public static void UpdateCombatUnitFromPC(CombatUnit unit, PlayerCharacter character)
        {
            unit.stats = character.stats.Copy();
            unit.UpdateFromStats();
            if (character.skills.Count > 0)
            {
                if (unit.abilities != null)
                    unit.abilities.Clear();
                else
                    unit.abilities = new List<string>();
                unit.abilities.AddRange(character.skills);
            }
            // Health is set after UpdateFromStats, so it is not capped against the new maxHealth
            // here. SetStatEvents removes its listener before adding it, so this repeated call
            // still leaves a single handler.
            unit.health = character.health;
            unit.SetStatEvents();
        }

        /// <summary>
        /// Returns null for a character with no health left, so that character does not enter the
        /// fight. Units join side 0 using the character's combatID.
        /// </summary>
        public CombatUnit AddUnitFromSession(PlayerCharacter character, int pos = -1, bool initial = false)
        {
            UiCombatRun simulation = uiRunner.runner;

            if (character.health <= 0)
                return null;

            int initialTurnWait = -1;
            if (!initial)
                // Character will have to wait a few ticks
                initialTurnWait = 15 - character.stats.agility;
            CombatUnit pc = simulation.SpawnUnit(character.combatID, 0, pos, true, initialTurnWait);
            UpdateCombatUnitFromPC(pc, character);
            return pc;
        }

        /// <summary>
        /// The layout index doubles as the unit's position, and empty slots are skipped. Each
        /// session artifact is looked up in the runner's data and added as a combat system with its
        /// saved counter.
        /// </summary>
        public void InitFromSession(GameSession session)
        {
            UiCombatRun simulation = uiRunner.runner;

            PlayerCharacter[] partyArray = session.CombatLayout;
            for (int i = 0; i < partyArray.Length; i++)
            {
                if (partyArray[i] != null)
                    AddUnitFromSession(partyArray[i], i, true);
            }
            foreach (var artifact in session.artifacts)
            {
                CombatData.Artifact sys = simulation.data.artifacts.ItemById(artifact.id);
                simulation.AddSystem(sys, artifact.counter);
            }
        }

        public static void SyncStateFromCombatToMap(CombatUnit unit, PlayerCharacter playerCharacter, bool active)
        {
            // Consume only special stats as they are intended to be permanent and carried over to next combat.
            // Regular stats from consumables and other effects should not be carried over.
            foreach (var (name, stat) in unit.stats.GetPermanentChanges())
            {
                // AddChange runs without the permanent flag, so the character's modification grows
                // by the unit's permanent amount. A unit that gained +2 permanent power adds 2 to
                // the character's power.
                playerCharacter.stats.GetStat(name).AddChange(stat.permanentModification);
            }
            // maxHealth and health are taken as they stand, so damage taken in combat stays on the
            // character.
            playerCharacter.maxHealth = unit.maxHealth;
            playerCharacter.health = unit.health;
            // Only units still in the live list update the character's role and position.
            if (active)
            {
                playerCharacter.teamRole = PlayerCharacter.TeamRole.Party;
                playerCharacter.rolePosition = unit.position;
            }
        }

        /// <summary>
        /// Combat stats are finalized before they are stored in the save slot, and lastCombatInfo
        /// refers to that same combat.stats object. Each team member is then matched to a
        /// player-side unit by config id. Finally, persistent global artifact counters are read
        /// back.
        /// </summary>
        public void SyncCombatResultToSession(GameSession session, CombatRunner combat, CombatRunner.CombatResult combatResult)
        {
            var rt = SessionRuntime.instance;

            combat.stats.FinalizeCombatStats(combat, combatResult);
            rt.SaveSlot.AddCombatStats(combat.stats);
            rt.Session.lastCombatInfo = combat.stats;

            foreach (var character in session.teamMembers)
            {
                CombatUnit unit = null;
                bool active = false;
                // active becomes true only for a match among live units. A later match in
                // removedUnits replaces the unit but keeps active as this loop left it. Team
                // members with no matching unit are left unchanged and get no meta progress.
                foreach (var u in combat.units)
                {
                    if (u.side != combat.PLAYER_SIDE)
                        continue;
                    if (u?.config?.id != character.combatID)
                        continue;
                    active = true;
                    unit = u;
                    break;
                }
                foreach (var u in combat.removedUnits)
                {
                    if (u.side != combat.PLAYER_SIDE)
                        continue;
                    if (u?.config?.id != character.combatID)
                        continue;
                    unit = u;
                    break;
                }
                if (unit != null)
                {
                    SyncStateFromCombatToMap(unit, character, active);
                    // Each synced character gains one point of meta progress under its config id.
                    rt.IncreaseCharacterMetaProgress(unit.config.id, 1);
                }
            }

            // The using declaration returns the pooled list when the method ends. Looping over
            // this snapshot keeps the enumeration independent of any change to session.artifacts
            // made inside the loop.
            using var _1 = CollectionPool<List<GameSession.ArtifactState>, GameSession.ArtifactState>.Get(out var artifactList);
            artifactList.AddRange(session.artifacts);
            foreach (var sys in artifactList)
            {
                var artifact = combat.data.artifacts.ItemById(sys.id);
                if (artifact == null)
                    continue;
                StatusEffectConfig statusConfig = combat.data.StatusEffectById.GetValueOrDefault(artifact.id);
                // Only artifacts that are both persistent and global get their counter rewritten
                // from the combat's global systems. statusConfig is null when no status effect
                // shares the artifact's id.
                if (artifact.persistent && artifact.applyTo == CombatData.CombatSystem.ApplyTo.Global)
                {
                    sys.counter = combat.globalSystems.StatusAmount(artifact.id);
                    rt.SetGlobalArtifactAmount(statusConfig, sys.counter);
                }
            }
        }


    }

    /// <summary>
    /// Only partyMembers is serialized; participants is filled during a combat and is not saved.
    /// </summary>
    public class CombatStats : IIxnenexSerializable
    {
        public class UnitCombatStats
        {
            public int finalHealth;
            public int lowestHealth;
            public int initialHealth = -1;
        }

        public List<string> partyMembers = new List<string>();
        public Dictionary<string, UnitCombatStats> participants = new Dictionary<string, UnitCombatStats>();

        public void Read(BinaryReader reader, int saveVer)
        {
            partyMembers = reader.ReadSimpleArray<string>(saveVer).ToList();
        }

        public void Write(BinaryWriter writer)
        {
            writer.WriteSimpleArray<string>(partyMembers);
        }

        /// <summary>
        /// Tracks side 0 units that have a config. The first call records the starting health in
        /// all three fields, and later calls update final and lowest. A unit seen at 30, then 12,
        /// then 20 health ends with initial 30, lowest 12, final 20.
        /// </summary>
        public void UpdateUnit(CombatUnit unit)
        {
            if (unit?.config == null)
                return;
            if (unit.side != 0)
                return;
            string id = unit.config.id;
            if (!participants.TryGetValue(id, out var stats))
            {
                stats = new UnitCombatStats();
                stats.initialHealth = unit.health;
                stats.finalHealth = unit.health;
                stats.lowestHealth = unit.health;
                participants.Add(id, stats);
            }
            stats.finalHealth = unit.health;
            stats.lowestHealth = Math.Min(stats.lowestHealth, unit.health);
        }

        /// <summary>
        /// Takes a last health snapshot of each player-side unit, live or removed, and appends its
        /// id to partyMembers; a second call appends the ids again.
        /// </summary>
        public void FinalizeCombatStats(CombatRunner combat, CombatRunner.CombatResult combatResult)
        {
            var self = this;
            foreach (var unit in combat.units)
            {
                if (unit.side == combat.PLAYER_SIDE)
                {
                    UpdateUnit(unit);
                    self.partyMembers.Add(unit.config.id);
                }
            }
            foreach (var unit in combat.removedUnits)
            {
                if (unit.side == combat.PLAYER_SIDE)
                {
                    UpdateUnit(unit);
                    self.partyMembers.Add(unit.config.id);
                }
            }
        }
    }
}
