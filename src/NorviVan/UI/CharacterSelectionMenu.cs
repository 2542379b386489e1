/*
 * Drives the screen shown before a run: it builds the list of playable characters from the save
 * slot, with lock state and unlock progress, and lets the player pick a scenario, a team, custom
 * rules and challenges. It then turns those choices into a copied CampaignRules that starts a new
 * session. Open fills scenarios and characters, then calls RefreshFromScenario, which resets
 * effectiveRules from baseRules and reapplies the team rules; custom mode edits later rebuild
 * effectiveRules the same way. availableCharacterList, selectedCharactersList and fixedRandomChars
 * hold the same UnitSelectionConfig objects, so flags such as selected and selectionLocked set
 * through one list are seen through the others. NewGame reads effectiveRules, so
 * RefreshFromScenario or the tutorial branch must have run first.
 */
using NorviVan.Data;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Febucci.UI.Core;
using UnityEngine.Localization.Tables;
using Rewired;
using UnityEngine.Localization;

namespace NorviVan.UI
{
    /// <summary>
    /// Holds the setup menu state for one session slot and reacts to UI callbacks, list selection
    /// and controller tab buttons.
    /// </summary>
    public class CharacterSelectionMenu : MonoBehaviour
    {
        /// <summary>
        /// View state for one playable character. The same instance is shared by the available
        /// list, the team list and the random pool, so the team code finds duplicates by reference
        /// equality.
        /// </summary>
        internal class UnitSelectionConfig
        {
            public CombatUnitConfig unit;
            public bool locked;
            public bool selected;
            /// <summary>
            /// Set when the scenario's fixed characters or the random prefill put this character in
            /// a slot. CharacterPressed ignores presses on it, and a full team will not evict it
            /// from the last slot.
            /// </summary>
            public bool selectionLocked;
            public int unlockProgress;  //How close to unlocking this character are you?
            public int unlockMax;       // From earliest character to unlock, to the exact character to unlock.
            public bool currentlyUnlockingSelf; //This character is the next to unlock and it uses progression
            /// <summary>
            /// Chosen by ChooseStartingBonus; GiveStartingBonus adds one inspiration to this
            /// character's setup when the run starts.
            /// </summary>
            public bool startBonus;
            /// <summary>
            /// Scratch draw weight, written and read only while ChooseStartingBonus runs.
            /// </summary>
            public float weight;
        }
        //Index SHOULD BE THE SAME AS THE NUMBER SHOWN ON THE DROPDOWN OR A SOFTBAN
        enum RightSideTabType
        {
            Team=0,Scenario=1,Challenges=2
        }
        /// <summary>
        /// Cache key for FillAvailableCharacters together with lastRunCount. The list is rebuilt
        /// only when the session index or the slot's run count changes; the initial -1 forces the
        /// first build.
        /// </summary>
        private int lastSlot = -1;
        private long lastRunCount = -1;
        /// <summary>
        /// Every playable unit, sorted for display; only FillAvailableCharacters rebuilds it.
        /// </summary>
        List<UnitSelectionConfig> availableCharacterList = new();
        /// <summary>
        /// Current team in slot order; it may hold fewer entries than initialTeamSize.
        /// </summary>
        List<UnitSelectionConfig> selectedCharactersList = new();
        /// <summary>
        /// Pool of randomly drawn unlocked characters. GenRandomChars only appends to it, so
        /// entries persist across prefills until FillAvailableCharacters or NewGame clears it.
        /// </summary>
        List<UnitSelectionConfig> fixedRandomChars = new();
        /// <summary>
        /// Kept index-aligned with scenarioDropdown.options by FillScenarios, so the dropdown value
        /// indexes straight into this list.
        /// </summary>
        List<CampaignRules> scenarioList = new();
        
        public Toggle randomCharacterToggle;
        public TMP_Text characterName;
        public Image characterPortrait;
        public Image archetypeIcon;
        public StatBox statBox;
        public TMP_Text characterDescription;
        public GameObject descriptionBox;
        public TMP_Dropdown scenarioDropdown;
        public DataItemContainer availableCharacters;
        public DataItemContainer selectedTeam;
        
        //Team list and unlock meter
        public GameObject teamSelectionGroup;
        public GameObject selectedTeamGroup;
        public GameObject unlockGroup;
        public UnlockProgressIndicator unlockIndicator;

        public Toggle customModeToggle;
        public Button customModeButton;
        public SimpleMenu customModeMenu;

        public Toggle ascensionToggle;
        public TMP_Text ascensionLabel;
        public LocalizedString ascensionLabelText;
        /// <summary>
        /// Number of challenge checkboxes that are on, kept by TryToggleChallenge.
        /// RefreshChallenges resets it to 0 before the saved challenges are switched back on.
        /// </summary>
        private int activeChallengeCount = 0;
        public Button challengesTabButton;
        public DataItemContainer challengeModeContainter;
        private List<SetupModifierCheckboxData> challengeList;
        public TMP_Text challengeInstructions;
        const string DEMO_SCENARIO = "cw.demonstration";
        public CharacterUIInfo characterUIInfo;
        /// <summary>
        /// Rules prepared from the chosen scenario; only ever copied, never edited directly.
        /// </summary>
        private CampaignRules baseRules;
        /// <summary>
        /// Working copy of baseRules, possibly merged with custom mode rules; every team size and
        /// fixed-character check reads this one.
        /// </summary>
        private CampaignRules effectiveRules;
        public ConfirmWindow confirmWindow;
        /// <summary>
        /// The order matters. Scenarios must be filled before RefreshFromScenario indexes
        /// scenarioList by the dropdown value, and characters must be filled before the prefill and
        /// the preview look them up.
        /// </summary>
        public void Open()
        {
            thisMenu = GetComponent<SimpleMenu>();
            thisMenu.Open();
            FillScenarios();
            if (!openedBefore)
            {
                openedBefore = true;
            }
            FillAvailableCharacters();
            availableCharacters.SetData(availableCharacterList);
            selectedTeam.SetData(selectedCharactersList);
            SaveSlot saveSlot = Profile.GetSaveSlot();
            
            // Custom mode starts off on every open, so effectiveRules comes from the scenario
            // alone.
            customModeToggle.isOn = false;
            customModeButton.gameObject.SetActive(false);
            RefreshFromScenario();
            // After sorting, unlocked characters come first, so this is the first list entry
            // whenever any character is unlocked; otherwise PreviewCharacter gets null and
            // returns.
            UnitSelectionConfig initialSelection = availableCharacterList.Find(item => !item.locked);
            PreviewCharacter(initialSelection);

            // Custom mode appears from ascension 1 and the ascension toggle from 0. The toggle
            // starts on when lastAscensionAttempt is above 0, which NewGame sets to that run's
            // challenge count.
            customModeToggle.gameObject.SetActive(saveSlot.ascension>=1);
            bool ascensionToggleShown = saveSlot.ascension >= 0;
            ascensionToggle.gameObject.SetActive(ascensionToggleShown);
            ascensionToggle.isOn = saveSlot.lastAscensionAttempt > 0;
            challengesTabButton.gameObject.SetActive(ascensionToggle.isOn);
            // Reapplies the last run's challenges before the label reads the count.
            RefreshChallenges();
            RefreshChallengeLabel();
            player = ReInput.players.GetPlayer(0);
            // Selected last, so the Team tab wins over the Scenario tab that RefreshFromScenario
            // switched to.
            rightSideTabs.SelectTab((int)RightSideTabType.Team);
        }

        /// <summary>
        /// Rebuilds everything from the current dropdown entry. baseRules comes from
        /// PrepareScenario, and effectiveRules becomes a fresh copy that drops any custom merge.
        /// The team view is then reset with initial set to true, so the random toggle follows the
        /// scenario's default.
        /// </summary>
        public void RefreshFromScenario()
        {
            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;
            int ddIndex = scenarioDropdown.value;
            CampaignRules campaignRules = scenarioList[ddIndex];
            this.baseRules = CampaignRules.PrepareScenario(campaignRules, combatData);
            // A scenario without a description shows empty text.
            scenarioDescription.text = campaignRules.description?.GetLocalizedString() ?? "";
            rightSideTabs.SelectTab((int)RightSideTabType.Scenario);
            effectiveRules = baseRules.Copy();
            RefreshFromRules(effectiveRules, combatData, true);
        }

        /// <summary>
        /// A scenario with no listed initial characters defaults to a random team and shows the
        /// random toggle; one with listed characters hides it. On an initial refresh the toggle is
        /// set to that default. On later refreshes from custom mode it is only forced off when the
        /// rules list characters; otherwise the player's choice stays.
        /// </summary>
        private void RefreshFromRules(CampaignRules rules, CombatData combatData, bool initial)
        {
            // The team container shows this many slots, filled or empty.
            selectedTeam.placeholderSlotCount = rules.initialTeamSize.Value;
            bool useRandomTeam =rules.initialCharacters == null || rules.initialCharacters.Count == 0;
            randomCharacterToggle.gameObject.SetActive(useRandomTeam);
            if(initial)
            {
                randomCharacterToggle.isOn = useRandomTeam;
            }
            else if(!useRandomTeam)
            {
                randomCharacterToggle.isOn = false;
            }
            
            // The manual team panel is hidden while random mode is on.
            selectedTeamGroup.SetActive(!randomCharacterToggle.isOn);
            // An initial refresh wipes the team; a later one keeps the player's picks unless they
            // exceed the team size.
            PrefillCharacters(initial);
            RefreshCharacterListViews();
        }

        private void Start()
        {
            // Moving focus in either list previews that character and returns to the Team tab. The
            // wiring is in Start so it runs once, however many times Open is called.
            availableCharacters.GetComponent<SelectedChildTracker>().selectionChanged.AddListener(() => {
                OnUnitSelected((UnitSelectionConfig)availableCharacters.SelectedData);
            });
            availableCharacters.GetComponent<SelectedChildTracker>().lastSelectedChanged.AddListener(() => {
                rightSideTabs.SelectTab((int)RightSideTabType.Team);
            });
            selectedTeam.GetComponent<SelectedChildTracker>().selectionChanged.AddListener(() => {
                OnUnitSelected((UnitSelectionConfig)selectedTeam.SelectedData);
            });
            selectedTeam.GetComponent<SelectedChildTracker>().lastSelectedChanged.AddListener(() => {
                rightSideTabs.SelectTab((int)RightSideTabType.Team);
            });
            
            randomCharacterToggle.onValueChanged.AddListener((selected) =>
            {
                // In random mode the team box stays visible only when the rules carry a
                // fixed-character list; even an empty list keeps it, since only null hides it.
                bool shouldShowBox = !selected || effectiveRules?.initialCharacters!= null;
                selectedTeamGroup.SetActive(shouldShowBox);
                
                if (!selected)
                {
                    // Turning random off refills the team from the scenario's fixed characters and
                    // the random pool.
                    PrefillCharacters(true);
                    RefreshCharacterListViews();
                    rightSideTabs.SelectTab((int)RightSideTabType.Team);
                }
                else
                {
                    // Turning random on empties the team; NewGame then replaces it with fresh
                    // random picks.
                    selectedCharactersList.Clear();
                    RefreshCharacterListViews();
                }
            });
            
            // Closing the custom mode editor merges its rules into effectiveRules.
            customModeMenu.OnClose.AddListener(OnCustomModeWindowClosed);
        }

        [Header("Right Panel Tabs")]
        public TabManager rightSideTabs;
        public TMP_Text scenarioDescription;
        Player? player;
        private bool openedBefore = false;
        private SimpleMenu thisMenu;

        void Update()
        {
            // player stays null until Open runs, so tabs cycle only after the menu has been opened
            // and while it accepts input.
            if (player != null && player.isPlaying && thisMenu.InputEnabled)
            {
                // One controller action of player 0 moves to the next right-hand tab and the other
                // to the previous one.
                if (player.GetButtonDown(14))
                {
                    rightSideTabs.SelectNext();
                }
                else if (player.GetButtonDown(15))
                {
                    rightSideTabs.SelectPrev();
                }
            }
            
        }
        /// <summary>
        /// Ignores empty slots and placeholders that carry no unit.
        /// </summary>
        private void OnUnitSelected(UnitSelectionConfig? selectionConfig)
        {
            if (selectionConfig?.unit == null) return;
            PreviewCharacter(selectionConfig);
        }
        /// <summary>
        /// Demo mode shows only the demo scenario, normal builds hide it, and with dev tools on
        /// every scenario shows. The rules and their dropdown option are appended together so the
        /// indices match.
        /// </summary>
        private void FillScenarios()
        {
            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;
            scenarioList.Clear();
            List<TMP_Dropdown.OptionData> list = new();
            foreach (CampaignRules campaignRules in combatData.scenarioList)
            {
                bool shouldShow = true;
                if (DevTools.DemoMode)
                {
                    shouldShow = campaignRules.id == DEMO_SCENARIO;
                }
                else if (!DevTools.DevToolsEnabled)
                {
                    shouldShow = campaignRules.id != DEMO_SCENARIO;
                }
                else
                {
                    shouldShow = true;
                }

                if (shouldShow)
                {
                    scenarioList.Add(campaignRules);
                    list.Add(new(campaignRules.ResolveName));
                }
            }
            // Replaces the dropdown options; the dropdown's current value is left as it is.
            scenarioDropdown.options = list;
        }
        
        /// <summary>
        /// Picks up to three unlocked characters for a start bonus by weighted draws without
        /// replacement. The weights favour characters used least in the first 60 recorded combats,
        /// multiply tanks by ten and scale supports to a third. After each pick, every other
        /// candidate of the same role is dropped, so no two bonuses share a role.
        /// </summary>
        private void ChooseStartingBonus()
        {
            const int maxBonuses = 3;
            float maxBonusPercent = 0.51f;
            const float intensity = 2.0f;

            
            
            // Flags are cleared before the candidate check, so with no unlocked characters none is
            // left set.
            foreach(var config in availableCharacterList)
                config.startBonus = false;
            var candidates = availableCharacterList.FindAll(x => !x.locked);
            // Capped at 51% of the unlocked characters, rounded down: 5 unlocked gives min(3, 2) =
            // 2 bonuses, and 1 unlocked gives 0.
            var numBonuses =Math.Min(maxBonuses, (int)(candidates.Count * maxBonusPercent));
            if(candidates.Count == 0)
                return;
            var rand = new UnityRandomGenerator();
            var save = Profile.GetSaveSlot();
            var useCounts = new Dictionary<string, int>();
            // Counts how often each id appears in the party lists of the first 60 entries of
            // lastCombatStats; an id never seen counts as 0.
            for (var i = 0; i < 60 && i < save.lastCombatStats.Count; i++)
            {
                foreach(string charId in save.lastCombatStats[i].partyMembers)
                {
                    useCounts[charId] = useCounts.GetValueOrDefault(charId)+1;
                }
            }

            // Seeded with the first candidate, then scanned over all candidates, so the range
            // covers only unlocked characters.
            int minUseCount = useCounts.GetValueOrDefault(candidates[0].unit.id), maxUseCount = minUseCount;
            foreach(var config in candidates)
            {
                var useCount = useCounts.GetValueOrDefault(config.unit.id);
                minUseCount = Math.Min(minUseCount, useCount);
                maxUseCount = Math.Max(maxUseCount, useCount);
            }
            float totalWeight = 0;
            float avgWeight = 0;
            // Keeps totalWeight equal to the sum of the remaining candidates' weights, which the
            // roulette draw depends on.
            void RemoveItem(int index)
            {
                var item = candidates[index];
                totalWeight -= item.weight;
                candidates.RemoveAt(index);
            }
            const float minOffset = 2;
            // A floor of 2 is added to every usage-based weight, so even the most used character
            // keeps a chance.
            avgWeight = Math.Max(minOffset, 1e-6f);
            foreach(var config in candidates)
            {
                config.weight = 1;
                int useCount = useCounts.GetValueOrDefault(config.unit.id);
                // When every candidate has the same use count, each keeps weight 1. Otherwise
                // weight = (1 - (use - min) / max)^2 * 8 + 2. With min 0 and max 10, use 0 gives
                // 10, use 5 gives 0.25 * 8 + 2 = 4, and use 10 gives 2.
                if (maxUseCount >= minUseCount + 1)
                {
                    config.weight = MathF.Pow(1-(useCount-minUseCount)/(float)maxUseCount, 2) * 8 + avgWeight;
                }
                // Role scaling is applied after the base weight: a tank at 4 becomes 40, and a
                // support at 4 becomes 1.32.
                if (config.unit.role == Archetype.Tank)
                    config.weight *= 10;
                if (config.unit.role == Archetype.Support)
                    config.weight *= 0.33f;

                totalWeight +=config.weight;
            }

            while (numBonuses > 0 && candidates.Count > 0)
            {
                numBonuses--;
                // Roulette draw: chance is a value between 0 and totalWeight, and the scan adds
                // weights until the running sum reaches it. With weights 10, 4, 2 and chance 12,
                // it skips the first (12 > 10) and stops at the second (12 <= 14). The i + 1 bound
                // lets the last candidate take any rounding leftover.
                float chance = rand.FloatRange(0, totalWeight);
                int i = 0;
                for (float sub = 0; i + 1 < candidates.Count && chance > sub + candidates[i].weight; sub += candidates[i].weight, i++) ;

                var item = candidates[i];
                RemoveItem(i);
                item.startBonus = true;
                // Compacts candidates in place, dropping every character of the drawn role and
                // subtracting their weight, so totalWeight stays the sum of the survivors.
                int writeIndex = 0;
                // Exclude all characters of the same archetype that don't currently have the bonus
                for (int j = 0; j < candidates.Count; j++)
                {
                    bool keep = true;
                    if (candidates[j].unit.role == item.unit.role)
                        keep = false;
                    if (keep)
                        candidates[writeIndex++] = candidates[j];
                    else
                        totalWeight -= candidates[j].weight;
                }

                candidates.RemoveRange(writeIndex, candidates.Count - writeIndex);
            }
        }

        /// <summary>
        /// Display order of roles in the character list; Other and any unlisted role sort last
        /// together.
        /// </summary>
        private int RoleSortOrder(Archetype value)
        {
            return value switch
            {
                Archetype.DamageDealer => 0,
                Archetype.Tank => 1,
                Archetype.Tactics => 2,
                Archetype.Support => 3,
                Archetype.Other => 10,
                _ => 10,
            };
        }
        /// <summary>
        /// Rebuilds the character list from playable units and the save's meta progress. A
        /// character is unlocked when any playable unit's reached progress levels include a
        /// character unlock naming it, so one unit's progress can unlock another. A rebuild clears
        /// the team and the random pool and rerolls start bonuses.
        /// </summary>
        private void FillAvailableCharacters()
        {
            
            SaveSlot save = Profile.GetSaveSlot();
            int currentSlot = Profile.GetData().CurrentSessionIndex;
            if (availableCharacterList.Count>0 && currentSlot == lastSlot &&
                lastRunCount == save.runCount)
            {
                
                return;
            }
            // Cache key recorded before the rebuild; the early return above skips everything below
            // when nothing changed.
            lastRunCount = save.runCount;
            
            lastSlot = currentSlot;
            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;
            availableCharacterList.Clear();
            
            fixedRandomChars.Clear();
            HashSet<string> unlockedIDs = new();
            
            foreach (var unit in combatData.units.items)
            {
                
                if(unit.playable)
                {
                    
                    UnitSelectionConfig selectionConfig = new()
                    {
                        unit = unit,
                    };
                    availableCharacterList.Add(selectionConfig);
                    selectionConfig.currentlyUnlockingSelf = false;
                    // Units without a persistent unlock collection get unlockMax 0, which keeps
                    // the unlock meter hidden in PreviewCharacter.
                    var unlockCollection = unit?.lore?.persistentUnlocks;
                    if (unlockCollection != null)
                    {
                        // A unit with no saved progress is measured against a new, empty tracker.
                        var tracker = save.characterMetaProgress.GetValueOrDefault(unit.id)??new();
                        PersistentProgressCollection.UpgradeProgress levelSummary = unlockCollection.GetProgress(tracker);
                        // Only levels below currentLevel count as reached. Each reached character
                        // unlock adds its unlockKey, or the unit's own id when the key is blank.
                        for (int i = 0; i < levelSummary.currentLevel; i++)
                        {
                            var level = unlockCollection.progressLevels[i];
                            if (level.unlockType == "character")
                            {
                                string charId = unit.id;
                                if (!string.IsNullOrEmpty(level.unlockKey))
                                    charId = level.unlockKey;
                                unlockedIDs.Add(charId);
                            }
                        }

                        // Progress within the current level: with levelMinXp 100, levelMaxXp 250
                        // and 160 points, the meter shows 60 of 150.
                        selectionConfig.unlockMax = levelSummary.levelMaxXp - levelSummary.levelMinXp;
                        selectionConfig.unlockProgress = tracker.totalPoints - levelSummary.levelMinXp;
                        // When the next level unlocks this same unit, the locked preview shows the
                        // meter; once every level is reached the flag stays false.
                        if (levelSummary.currentLevel < unlockCollection.progressLevels.Length)
                        {
                            PersistentProgressLevel nextLevelData =
                                unlockCollection.progressLevels[levelSummary.currentLevel];
                            if (nextLevelData.unlockType == "character" &&
                                (string.IsNullOrEmpty(nextLevelData.unlockKey) || nextLevelData.unlockKey == unit.id))
                            {
                                selectionConfig.currentlyUnlockingSelf = true;
                            }
                        }
                    }
                    else
                    {
                        selectionConfig.unlockMax = 0;
                    }
                }
            }
            
            foreach (var selectionConfig in availableCharacterList)
            {
                // Applied after the loop because an unlock found on a later unit can name an
                // earlier one.
                selectionConfig.locked = !unlockedIDs.Contains(selectionConfig.unit.id);
            }
            // Unlocked entries come first, since false sorts before true, then entries are ordered
            // by role and then by name.
            availableCharacterList.Sort((a, b) => {
                if (a.locked != b.locked)
                    return a.locked.CompareTo(b.locked);

                if(a.unit.role != b.unit.role)
                    return RoleSortOrder(a.unit.role).CompareTo(RoleSortOrder(b.unit.role));

                return a.unit.NameWithFallback.CompareTo(b.unit.NameWithFallback);
            });
            selectedCharactersList.Clear();
            
            // A Random subset of characters gets a one time bonus when unlocked in campaign, where the chance is weighted
            // for a character to get a bonus according to how many times they have been used in a party and what archetypes there are in the party as a
            // whole. This encourages meta experimentation and breaking habits.
            ChooseStartingBonus();
        }

        /// <summary>
        /// Fills the team in three steps. First come the rules' initialCharacters in order, with
        /// the first fixedSelection of them locked. Then random pool characters fill up to
        /// fixedSelection slots (1 if unset), all locked. Last, duplicates after the filled slots
        /// are dropped. Without wipe, the player's picks after the filled slots are kept unless the
        /// team is larger than initialTeamSize, in which case it is cleared.
        /// </summary>
        private void PrefillCharacters(bool wipe)
        {
            if (wipe || selectedCharactersList.Count > effectiveRules.initialTeamSize)
            {
                selectedCharactersList.Clear();
            }

            foreach (var item in availableCharacterList)
            {
                // Locks from a previous prefill are cleared before new ones are set.
                item.selectionLocked = false;
            }
            if(effectiveRules == null)
                return;

            int fixedSlotsFilled = 0;
            if (effectiveRules.initialCharacters!=null)
            {
                foreach (var item in effectiveRules.initialCharacters)
                {
                    // Fixed slots overwrite the front of the list in place, so later player picks
                    // keep their positions.
                    UnitSelectionConfig charConfig = availableCharacterList.Find(x => x.unit.id == item.id);
                    if (fixedSlotsFilled >= selectedCharactersList.Count)
                        selectedCharactersList.Add(charConfig);
                    else
                        selectedCharactersList[fixedSlotsFilled] = charConfig;
                    // Comparing with a null fixedSelection gives false, so no fixed character is
                    // locked when it is unset.
                    charConfig.selectionLocked = fixedSlotsFilled < effectiveRules.fixedSelection;
                    fixedSlotsFilled++;
                    
                }
            }

            // The pool is grown to fixedSelection entries, or 4 when unset, and GenRandomChars
            // raises that to at least 2. With fixedSelection 2 and one initial character, one
            // random character is added.
            int maxForCombat = effectiveRules.fixedSelection ?? 1;
            GenRandomChars(effectiveRules.fixedSelection ?? 4);
            int useIndex = 0;
            // useIndex only moves forward, so each random slot takes a new pool entry, and pool
            // entries already in earlier slots are skipped. If the pool runs out, the loop stops
            // early.
            for (; fixedSlotsFilled < maxForCombat ; fixedSlotsFilled++)
            {
                UnitSelectionConfig nextChar = null;
                for (int i = useIndex; i < fixedRandomChars.Count; i++)
                {
                    bool excluded = false;
                    for (int j = 0; j < fixedSlotsFilled; j++)
                    {
                        if (selectedCharactersList[j] == fixedRandomChars[i])
                        {
                            excluded = true;
                            break;
                        }
                    }

                    if (!excluded)
                    {
                        nextChar = fixedRandomChars[i];
                        useIndex = i + 1;
                        break;
                    }
                }

                if (nextChar == null)
                    break;
                if (fixedSlotsFilled >= selectedCharactersList.Count)
                    selectedCharactersList.Add(nextChar);
                else
                    selectedCharactersList[fixedSlotsFilled] = nextChar;
                nextChar.selectionLocked = true;
            }

            // Checks only the player-chosen tail against all earlier entries. Repeats are set to
            // null and then removed, keeping the first occurrence.
            for (int i = fixedSlotsFilled; i < selectedCharactersList.Count; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    if (selectedCharactersList[i] == selectedCharactersList[j])
                    {
                        selectedCharactersList[i] = null;
                        break;
                    }
                }
            }
            selectedCharactersList.RemoveAll(x => x == null);
        }

        /// <summary>
        /// Tops up fixedRandomChars to at least max(minCount, 2) entries from unlocked characters
        /// not already in it, never removing existing entries. If the pool has no tank yet, a
        /// random tank is added first, then likewise a support; the rest are uniform picks. It
        /// stops early when unlocked characters run out.
        /// </summary>
        private void GenRandomChars(int minCount)
        { 
            int tankCount = 0;
            int supportCount = 0;
            minCount = Math.Max(minCount, 2);
            foreach (var character in fixedRandomChars)
            {
                if(character.unit.role == Archetype.Tank)
                    tankCount++;
                if(character.unit.role == Archetype.Support)
                    supportCount ++;
            }
            var availableTanks = new List<UnitSelectionConfig>();
            var availableSupports = new List<UnitSelectionConfig>();
            var possibleCharacters = new List<UnitSelectionConfig>();

            
            foreach (var character in availableCharacterList)
            {
                if(character.locked || fixedRandomChars.Contains(character))
                    continue;
                possibleCharacters.Add(character);
                if(character.unit.role == Archetype.Tank)
                    availableTanks.Add(character);
                else if(character.unit.role == Archetype.Support)
                    availableSupports.Add(character);
            }

            int initialCount = fixedRandomChars.Count;
            
            if (tankCount == 0 && availableTanks.Count > 0 && fixedRandomChars.Count < minCount)
            {
                var next = Util.RandomElement(availableTanks);
                possibleCharacters.Remove(next);
                fixedRandomChars.Add(next);
            }
            if (supportCount == 0 && availableSupports.Count > 0 && fixedRandomChars.Count < minCount)
            {
                var next = Util.RandomElement(availableSupports);
                possibleCharacters.Remove(next);
                fixedRandomChars.Add(next);
            }

            // Before the uniform fill this can only hold when the pool had one entry and both a
            // tank and a support were added; in that case the first two entries swap with even
            // odds.
            if (initialCount < 2 && fixedRandomChars.Count>2 && UnityEngine.Random.value < 0.5f)
            {
                var first = fixedRandomChars[0];
                fixedRandomChars[0] = fixedRandomChars[1];
                fixedRandomChars[1] = first;
            }

            while (fixedRandomChars.Count < minCount && possibleCharacters.Count > 0)
            {
                var next = Util.RandomElement(possibleCharacters);
                fixedRandomChars.Add(next);
                possibleCharacters.Remove(next);
            }
        }

        


        /// <summary>
        /// Normal start path; the tutorial is not forced.
        /// </summary>
        public void TryStarting()
        {
            NewGame(false);
        }

        
        /// <summary>
        /// Returns the setup unchanged unless the character was picked for a start bonus; in that
        /// case it returns a clone with inspiration raised by one.
        /// </summary>
        private CampaignRules.CharacterSetup GiveStartingBonus(CampaignRules.CharacterSetup character)
        {
            UnitSelectionConfig charConfig =
                availableCharacterList.Find(x => x.unit.id == character.id);
            if (charConfig == null || !charConfig.startBonus)
                return character;
            
            character = (CampaignRules.CharacterSetup)character.Clone();
            ++character.inspiration;
            return character;
        }
        /// <summary>
        /// Builds the run's rules from effectiveRules plus the team, checks them, updates the save
        /// slot and switches to the map. forceTutorial bypasses the dropdown: it prepares the
        /// tutorial scenario, refills the characters, forces a manual team and also disables
        /// ascension. It returns before any save slot field is set if the team is empty or
        /// ascension is on with no challenge chosen.
        /// </summary>
        public void NewGame(bool forceTutorial)
        {
            SessionRuntime.Clear();
            CampaignRules scenario;
            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;

            if (forceTutorial)
            {
                CampaignRules campaignData = combatData.scenarios.ItemById("cw.tutorial");

                FillAvailableCharacters();
                this.baseRules = CampaignRules.PrepareScenario(campaignData, combatData);
                effectiveRules = baseRules.Copy();
                PrefillCharacters(true);
                randomCharacterToggle.isOn = false;
            }

            var saveSlot = Profile.GetSaveSlot();
            scenario = effectiveRules.Copy();
            // The team list is rebuilt from scratch; the rules' own list is only read back below
            // for per-character settings.
            scenario.initialCharacters = new List<CampaignRules.CharacterSetup>();
            // Random mode draws a fresh pool and takes at most initialTeamSize entries, so a team
            // size of 1 takes one even though the pool holds at least two.
            if (randomCharacterToggle.isOn)
            {
                fixedRandomChars.Clear();
                GenRandomChars(scenario.initialTeamSize ?? 1);

                for (var i = 0; i < fixedRandomChars.Count && i < scenario.initialTeamSize; i++)
                {
                    CampaignRules.CharacterSetup setup = new()
                    {
                        id = fixedRandomChars[i].unit.id,
                    };
                    scenario.initialCharacters.Add(setup);
                }
            }
            else
            {
                foreach (var fixedChar in selectedCharactersList)
                {
                    CampaignRules.CharacterSetup setup = new()
                    {
                        id = fixedChar.unit.id,
                    };
                    scenario.initialCharacters.Add(setup);
                }
            }

            // Each chosen id uses the rules' own setup for that character when one exists, keeping
            // its configured fields, and otherwise a bare id. Start bonuses are then applied
            // except in the tutorial.
            for(int i = 0; i<scenario.initialCharacters.Count;i++)
            {
                var character = scenario.initialCharacters[i];
                var baseCharacter = effectiveRules.initialCharacters?.Find(x => x.id == character.id);
                if (baseCharacter != null)
                    character = (CampaignRules.CharacterSetup)baseCharacter.Clone();
                if (scenario.id != "cw.tutorial")
                    character = GiveStartingBonus(character);
                scenario.initialCharacters[i] = character;
            }
            if (scenario.initialCharacters.Count == 0)
            {
                confirmWindow.Message("Empty team!");
                MusicHandler.currentHandler.PlayUISound(MusicHolder.instance.errorSound);
                return;
            }

            bool doingAscension = ascensionToggle.isOn && !forceTutorial;
            int challengeCount = activeChallengeCount;
            if (doingAscension && challengeCount < 1)
            {
                confirmWindow.Message(LocalizedMessage.GetMessage("RunSetup/select_challange1"));
                MusicHandler.currentHandler.PlayUISound(MusicHolder.instance.errorSound);
                rightSideTabs.SelectTab((int)RightSideTabType.Challenges);
                return;
            }
            // From here on the save slot changes. The tutorial state is reset if the scenario
            // asks, onboarding and achievements are bound to the slot, a new session starts and
            // runCount goes up, which also makes the next Open rebuild the character list.
            Profile.getInstance().data.startedFirstGame = true;
            if (scenario.resetTutorial)
            {
                saveSlot.tutorialState = new OnboardingSystem.State();
            }
            SingletonTemplate<OnboardingSystem>.instance?.InitFromSave(saveSlot);
            SingletonTemplate<Achievements.AchievementTracker>.instance.Setup(saveSlot);
            if (DevTools.DemoMode)
            {
                saveSlot.ascension = -1;
                saveSlot.mainCampaignBoss = 0;
            }
            saveSlot.session = new GameSession();
            saveSlot.hasActiveRun = true;
            saveSlot.empty = false;
            saveSlot.runCount++;
            // Custom mode rules are passed alongside the scenario; when custom mode is off, an
            // empty CampaignRules is passed.
            CampaignRules customModeRules =
                customModeToggle.isOn ? customModeMenu.GetComponent<CustomModeMenu>().rules : new();
            // Ascension adds a newgame_plus artifact whose amount is the challenge count, plus one
            // artifact for each checked challenge. It also records those ids so RefreshChallenges
            // can check them again next time.
            if (doingAscension)
            {
                scenario.initialArtifacts ??= new();
                scenario.initialArtifacts.Add(new CampaignRules.ArtifactSetup
                {
                    id = "cw.newgame_plus",
                    amount = challengeCount
                });
                saveSlot.lastRunChallenges = new();
                foreach (var challenge in challengeList)
                {
                    if (challenge.used)
                    {
                        scenario.initialArtifacts.Add(new CampaignRules.ArtifactSetup
                        {
                            id = challenge.effect.id
                        });
                        saveSlot.lastRunChallenges.Add(challenge.effect.id);
                    }
                }
            }
            //ascension
            saveSlot.lastAscensionAttempt = doingAscension? activeChallengeCount:0;
            
            // The runtime is initialised from the finished rules before the session is marked as
            // just started and autosave restarts; the scene switch comes last.
            SessionRuntime.instance.InitFromRules(scenario, customModeRules);
            Profile.GetSession().justStarted = true;
            SingletonTemplate<SaveProcessor>.instance.ResetAutoSaveTimer();
            SingletonTemplate<SaveProcessor>.instance.EnableAutosave();
            SingletonTemplate<SceneSwitcher>.instance.SwitchScene(SceneSwitcher.MAP_SCENE, true);
        }



        /// <summary>
        /// Recomputes every character's selected flag from the team list, which is cleared first in
        /// random mode, then pushes both lists to their containers.
        /// </summary>
        private void RefreshCharacterListViews()
        {
            if(randomCharacterToggle.isOn)
                selectedCharactersList.Clear();
            foreach (var item in availableCharacterList)
            {
                item.selected = false;
            }
            foreach (var item in selectedCharactersList)
            {
                item.selected = true;
            }
            selectedTeam.SetData(selectedCharactersList);
            availableCharacters.RefreshItemViews();

        }
        /// <summary>
        /// Toggles a character in the manual team. Locked characters, characters placed by the
        /// prefill and every press in random mode are ignored. When the team is full, the new pick
        /// replaces the last slot unless that slot is locked: with team size 3 and slots A, B, C,
        /// pressing D gives A, B, D.
        /// </summary>
        internal void CharacterPressed(UnitSelectionConfig data)
        {
            if (data == null)
                return;
            if (data.locked || data.selectionLocked)
                return;
            if (randomCharacterToggle.isOn)
                return;
            if (data.selected)
            {
                selectedCharactersList.Remove(data);
            }
            else
            {
                // The team size is nullable; if it is unset the comparison is false and only
                // replacement can apply.
                if (selectedCharactersList.Count < effectiveRules.initialTeamSize)
                    selectedCharactersList.Add(data);
                else if (selectedCharactersList.Count > 0 && !selectedCharactersList[^1].selectionLocked)
                {
                    selectedCharactersList.RemoveAt(selectedCharactersList.Count - 1);
                    selectedCharactersList.Add(data);
                }

            }
            
            RefreshCharacterListViews();
        }

        
        /// <summary>
        /// An unlocked character shows its name, stats, description and role icon with a tooltip. A
        /// locked one shows a black silhouette with no text, plus the unlock meter only when it
        /// tracks progress and the next level unlocks this character itself.
        /// </summary>
        void PreviewCharacter(UnitSelectionConfig config)
        {
            CombatUnitConfig character = config?.unit;
            if (character == null) return;
            characterPortrait.sprite = SceneSingleton<ResourceManager>.instance.GetBigPortrait(character);
            // The meter is hidden first, so it only appears when the locked branch turns it on.
            unlockGroup.SetActive(false);
            var role = characterUIInfo.GetRoleVisuals(character.role);
            if (!config.locked)
            {
                characterName.text = character.NameWithFallback;
                statBox.SetData(character.stats);
                statBox.gameObject.SetActive(true);
                characterPortrait.color = Color.white;
                characterDescription.text = character.description != null ? character.description.GetLocalizedString() : "";
                descriptionBox.gameObject.SetActive(true);
                archetypeIcon.transform.parent.gameObject.SetActive(true);
                
                if (role != null)
                {
                    archetypeIcon.sprite = role.sprite;
                    var hint = archetypeIcon.GetComponent<UITextHint>();
                    hint.tooltipName = role.name.TranslatedOreEmpty();
                    hint.tooltipDesc = role.description.TranslatedOreEmpty();
                    
                    
                }
            }
            else
            {
                characterName.text = "";
                statBox.gameObject.SetActive(false);
                characterPortrait.color = Color.black;
                descriptionBox.gameObject.SetActive(false);
                if (config.unlockMax > 0 && config.currentlyUnlockingSelf)
                {
                    unlockGroup.SetActive(true);
                    unlockIndicator.SetMaxValue(config.unlockMax);
                    unlockIndicator.SetValue(config.unlockProgress);
                }
                archetypeIcon.transform.parent.gameObject.SetActive(false);
            }
                
        }

        /// <summary>
        /// Turning custom mode on starts from an empty CampaignRules and opens the editor; the
        /// merge happens when that editor closes. Turning it off restores effectiveRules to a plain
        /// copy of baseRules and refreshes without resetting the random toggle to the scenario
        /// default.
        /// </summary>
        public void CustomModeToggled(bool enabled)
        {
            CustomModeMenu customCampaign = customModeMenu.GetComponent<CustomModeMenu>();
            if (enabled)
            {
                customCampaign.rules = new CampaignRules();
                customModeMenu.Open();
            }
            else
            {
                effectiveRules = baseRules.Copy();
                var combatData = SingletonTemplate<GameData>.instance.combatData;
                RefreshFromRules(effectiveRules, combatData, false);
            }
            customModeButton.gameObject.SetActive(enabled);
        }

        /// <summary>
        /// Each close rebuilds from baseRules before merging the editor's rules, so repeated edits
        /// do not stack.
        /// </summary>
        private void OnCustomModeWindowClosed()
        {
            effectiveRules = baseRules.Copy();
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            CustomModeMenu customCampaign = customModeMenu.GetComponent<CustomModeMenu>();
            effectiveRules.Merge(customCampaign.rules);
            RefreshFromRules(effectiveRules, combatData, false);
        }

        /// <summary>
        /// Leaving ascension moves off the Challenges tab only if it was showing, so any other open
        /// tab stays.
        /// </summary>
        public void ChallengeModeToggled(bool enabled)
        {
            challengesTabButton.gameObject.SetActive(enabled);
            if (enabled)
            {
                rightSideTabs.SelectTab((int)RightSideTabType.Challenges);
            }
            else if (rightSideTabs.Index == (int)RightSideTabType.Challenges)
            {
                rightSideTabs.SelectTab((int)RightSideTabType.Team);
            }
            RefreshChallengeLabel();
        }

        /// <summary>
        /// The label shows the active count only while ascension is on, and 0 otherwise. The
        /// instructions ask for a first challenge until one is on; after that they show the limit,
        /// which is the slot's ascension plus one capped at 20, or empty text if that table entry
        /// is missing.
        /// </summary>
        private void RefreshChallengeLabel()
        {
            ascensionLabel.text = ascensionLabelText.GetLocalizedString(ascensionToggle.isOn?activeChallengeCount:0);
            if (activeChallengeCount <= 0)
            {
                challengeInstructions.text = LocalizedMessage.GetMessage("RunSetup/select_challange1");
            }
            else
            {
                
                StringTableEntry maxChallengeMessage =
                    LocalizedMessage.GetEntry("RunSetup/challange_max_message");
                var asc = Math.Min(Profile.GetSaveSlot().ascension + 1, 20);
                if (maxChallengeMessage != null)
                {
                    challengeInstructions.text = maxChallengeMessage.GetLocalizedString(asc);
                }
                else
                {
                    challengeInstructions.text = "";
                }
                
            }
        }

        public void SelectedChallengeToggle()
        {
            if(ascensionToggle.isOn)
                rightSideTabs.SelectTab((int)RightSideTabType.Challenges);
        }
        /// <summary>
        /// Lists every artifact that is not locked and has a status effect with the same id tagged
        /// challenge_modifier. After the container builds its checkboxes, the ones named in
        /// lastRunChallenges are switched on; the count is reset to 0 before that happens.
        /// </summary>
        private void RefreshChallenges()
        {
            var combatData = SingletonTemplate<GameData>.instance.combatData;
            challengeList = new();
            foreach (var artifact in combatData.artifacts.items)
            {
                var maybeChallenge = combatData.StatusEffectById.GetValueOrDefault(artifact.id);
                if(maybeChallenge != null && !artifact.locked && maybeChallenge.tags.Contains("challenge_modifier"))
                {
                    challengeList.Add(new(){effect=maybeChallenge, artifact = artifact, used = false});
                }
            }
            
            challengeModeContainter.SetData(challengeList);
            activeChallengeCount = 0;
            foreach (Transform childTransform in challengeModeContainter.transform)
            {
                RunSetupModCheckbox check = childTransform.GetComponent<RunSetupModCheckbox>();
                if (check)
                {
                    string id = check.Data?.effect?.id;
                    SaveSlot save = Profile.GetSaveSlot();
                    if (!string.IsNullOrEmpty(id) && save.lastRunChallenges.Contains(id))
                        check.toggle.isOn = true;

                }
            }
        }

        /// <summary>
        /// Enforces a cap of ascension + 1 challenges, at most 20. With ascension 2 a fourth
        /// challenge is refused: the method returns false and the count is unchanged. Turning a
        /// challenge off always succeeds and lowers the count.
        /// </summary>
        public bool TryToggleChallenge(SetupModifierCheckboxData data, bool on)
        {
            int asc = Math.Min(Profile.GetSaveSlot().ascension+1, 20);
            if (on)
            {
                if (activeChallengeCount >= asc)
                    return false;
                ++activeChallengeCount;
            }
            else
            {
                --activeChallengeCount;
            }

            RefreshChallengeLabel();
            return true;
        }
    }
}
