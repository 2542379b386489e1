/*
 * Plays the end-of-run unlock summary and waits for the player to dismiss it. Open stores whether
 * the run was won and opens the attached SimpleMenu. The Opened menu event then starts the
 * UnlockAnimation coroutine, which appends ascension unlock lines and one progress bar per
 * character to the output container, scrolling to the newest line each time. While that coroutine
 * runs, submit or cancel raises Time.timeScale to speed the animation up. Once it has finished,
 * the same input closes the screen through Exit, which restores normal time first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using NorviVan.UI;
using DG.Tweening;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Localization;

namespace NorviVan.UI
{
    public partial class GameOverScreen : MonoBehaviour, ISubmitHandler, IMenuEventHandler, ICancelHandler
    {
        // export fields
        public SimpleMenu thankYouForPlayingPrefab;
        public UnlockProgressIndicator unclockProgressPrefab;
        /// <summary>
        /// Parent for every progress bar and text line that is added, in order, so the newest entry
        /// is last and ShowLast can scroll to it.
        /// </summary>
        public RectTransform output;
        private SimpleMenu menu;
        public GameObject unlockedItemLinePrefab;
        public ScrollRect contentScroller;
        public LocalizedString unlockCharacterMessage;
        public LocalizedString unlockAbilityMessage;
        public LocalizedString memoribiliaUnlockMessage;
        public LocalizedString trinketUnlockMessage;
        public LocalizedString unlockedNewgameMessage;
        public LocalizedString unlockedSandboxMessage;
        public AudioClip progressionFillSound;
        public AudioClip progressionUnlockedSound;

        /// <summary>
        /// Set by Open before the menu opens, and read later by UnlockAnimation. Ascension unlocks
        /// are only granted when it is true.
        /// </summary>
        private bool victory;

        /// <summary>
        /// True from the moment the animation starts until the coroutine reaches its end.
        /// SpeedupOrExit uses it to choose between speeding up and closing.
        /// </summary>
        private bool running = false;

        private void Awake()
        {
            menu = GetComponent<SimpleMenu>();
        }

        private void ShowLast() => contentScroller.ShowLast();

        public void Open(bool victory)
        {
            this.victory = victory;
            GetComponent<SimpleMenu>().Open();
        }

        public void Exit()
        {
            // Ignores the call unless the menu is fully open, so repeated submit or cancel input
            // while the menu is closing does nothing.
            if (GetComponent<SimpleMenu>().state != IMenu.State.Opened) return;

            // Undoes the 30x speed-up that SpeedupOrExit may have set while the animation was
            // running.
            Time.timeScale = 1;

            // Each link in the chain may be missing. The unlocked character memorabilia are synced
            // only when the map UI has current map content.
            MapContent mapContent = SceneSingleton<MapUI>.instance?.mapRenderer?.GetCurrentMapData()?.content;
            if (mapContent != null) SessionRuntime.instance.SyncUnlockedCharacterMemoribilia(SingletonTemplate<GameData>.instance.combatData, mapContent);

            GetComponent<SimpleMenu>().Close();
        }

        public void SpeedupOrExit()
        {
            // The WaitForSeconds pauses and the DOTween fills below follow Time.timeScale, so they
            // finish about 30 times sooner. The WaitForSecondsRealtime pauses after unlock sounds
            // are not shortened.
            if (running) Time.timeScale = 30.0f;
            else Exit();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            SpeedupOrExit();
        }

        public void OnCancel(BaseEventData eventData)
        {
            SpeedupOrExit();
        }

        private IEnumerator UnlockAnimation()
        {
            GameSession session = Profile.GetSession();
            SaveSlot save = Profile.GetSaveSlot();

            if (session.UnlocksActive() && victory)
            {
                int prevFinished = save.ascension;
                // Raises ascension up to the highest attempted level, but never lowers it.
                // prevFinished keeps the old value so the code can tell what was newly reached.
                save.ascension = Math.Max(save.ascension, save.lastAscensionAttempt);

                // Crossing from below 1 to 1 or more is the first ascension finished, which also
                // announces the sandbox unlock.
                if (prevFinished < 1 && save.ascension >= 1)
                {
                    AddOtherUnlockLine(unlockedSandboxMessage.GetLocalizedString());
                    MusicHandler.currentHandler.PlayUISound(progressionUnlockedSound, 1);
                    yield return new WaitForSecondsRealtime(0.3f);
                }

                if (save.ascension > prevFinished)
                {
                    // The message is given ascension + 1, the next level now open to play.
                    AddOtherUnlockLine(unlockedNewgameMessage.GetLocalizedString(save.ascension + 1));
                    save.lastAscensionAttempt += 1;
                    MusicHandler.currentHandler.PlayUISound(progressionUnlockedSound, 1);
                    yield return new WaitForSecondsRealtime(0.3f);
                }
            }

            // Inactive team members get a progress bar too, listed after the active ones.
            List<PlayerCharacter> characters = new List<PlayerCharacter>(session.teamMembers);
            characters.AddRange(session.inactiveTeamMembers);

            CombatData combatData = SingletonTemplate<GameData>.instance.combatData;

            foreach (PlayerCharacter ch in characters)
            {
                CombatUnitConfig configData = combatData.units.ItemById(ch.combatID);

                // Characters with no unit config get no bar at all.
                if (configData != null)
                {
                    UnlockProgressIndicator item = Instantiate(unclockProgressPrefab, output);
                    item.portrait.sprite = SceneSingleton<ResourceManager>.instance.GetSmallPortrait(configData);
                    ShowLast();

                    PersistentProgressCollection unlocks = configData?.lore?.persistentUnlocks;
                    if (unlocks == null)
                    {
                        // A character without persistent unlocks shows an empty 0/0 bar.
                        item.SetMaxValue(0);
                        item.SetValue(0);
                    }
                    else
                    {
                        PersistentProgressTracker counter = save.characterMetaProgress.GetValueOrDefault(ch.combatID);
                        // A character with no saved progress gets a fresh tracker, so the bar can
                        // still be drawn.
                        if (counter == null) counter = new PersistentProgressTracker();

                        PersistentProgressCollection.UpgradeProgress upgradeProgress = unlocks.GetProgress(counter);

                        // Shows the bar as it stood at the start, measured within the current
                        // level rather than as the absolute point total.
                        int span = upgradeProgress.levelMaxXp - upgradeProgress.levelMinXp;
                        int correctedPoints = counter.totalPoints - upgradeProgress.levelMinXp;
                        item.SetMaxValue(span);
                        item.SetValue(correctedPoints);

                        if (counter.currentRunGain == 0)
                        {
                            yield return new WaitForSeconds(0.5f);
                        }
                        else
                        {
                            // levelUp is the cumulative point total where the current level
                            // starts, and levelMax is where it ends. Example: levels needing 10
                            // and 20 points, 5 points before this run and 18 now. Level 0 fills
                            // 5→10 out of 10 and unlocks. Level 1 spans 10–30 and fills 0→8 out of
                            // 20, with no unlock.
                            int levelUp = 0;
                            int prevFinished = counter.pointsPreviousRun;

                            for (int level = 0; level < unlocks.progressLevels.Length; level++)
                            {
                                PersistentProgressLevel unlockItem = unlocks.progressLevels[level];

                                int levelMax = levelUp + unlockItem.pointsNeeded;

                                if (levelMax <= prevFinished)
                                {
                                    levelUp = levelMax;
                                    continue; // level was complete before this run, so no need for animation
                                }
                                else if (counter.totalPoints < levelUp)
                                {
                                    break; // nothing more unlocked
                                }

                                // start is where the previous run left off inside this level, or 0
                                // when this level began after those points. end stays an absolute
                                // total, which is why the tween subtracts levelUp.
                                int start = Math.Max(prevFinished, levelUp) - levelUp;
                                int end = Math.Min(levelMax, counter.totalPoints);

                                item.SetMaxValue(levelMax - levelUp); // for the new level, the range is from the levelMinXp
                                item.SetValue(start); // current character progress inside this level

                                float animTimeout = 0.5f;

                                // A level that needs 0 points has nothing to fill, so its
                                // animation is skipped. It still unlocks, because end then equals
                                // levelMax.
                                if (levelUp != levelMax)
                                {
                                    if (end != start && progressionFillSound != null) MusicHandler.currentHandler.PlayUISound(progressionFillSound, 1);
                                    yield return DOVirtual.Int(start, end - levelUp, animTimeout, (value) =>
                                    {
                                        // Skips the update if the indicator has already been
                                        // destroyed while the tween is still running.
                                        if (!item) return;

                                        item.SetValue(value);
                                    }).SetDelay(0.1f).WaitForCompletion();
                                }

                                if (end >= levelMax)
                                {
                                    // A level counts as unlocked when this run's total reaches its
                                    // end.
                                    AddUnlockedItemLine(unlockItem, combatData);

                                    if (progressionUnlockedSound != null)
                                    {
                                        MusicHandler.currentHandler.PlayUISound(progressionUnlockedSound, 1);
                                        yield return new WaitForSecondsRealtime(0.3f);
                                    }
                                }

                                levelUp = levelMax;
                            }

                            yield return new WaitForSeconds(0.5f);
                        }
                    }
                }
            }

            // From here on, submit and cancel close the screen instead of speeding it up.
            running = false;
        }

        private void AddUnlockedItemLine(PersistentProgressLevel unlockedLevel, CombatData combatData)
        {
            // character, ability and memorabilia show a fixed message. trinket names the status
            // effect found by unlockKey. scenediff, gameplayoption and any other type add no line,
            // although the view still scrolls to the end.
            switch (unlockedLevel.unlockType)
            {
                case "character":
                    GameObject character = Instantiate(unlockedItemLinePrefab, output);
                    character.GetComponentInChildren<TMP_Text>().text = unlockCharacterMessage.GetLocalizedString();
                    break;
                case "ability":
                    GameObject ability = Instantiate(unlockedItemLinePrefab, output);
                    ability.GetComponentInChildren<TMP_Text>().text = unlockAbilityMessage.GetLocalizedString();
                    break;
                case "memorabilia":
                    GameObject memorabilia = Instantiate(unlockedItemLinePrefab, output);
                    memorabilia.GetComponentInChildren<TMP_Text>().text = memoribiliaUnlockMessage.GetLocalizedString();
                    break;

                case "trinket":
                    StatusEffectConfig config = combatData.StatusEffectById.GetValueOrDefault(unlockedLevel.unlockKey);
                    if (config != null)
                    {
                        GameObject trinket = Instantiate(unlockedItemLinePrefab, output);
                        string message = trinketUnlockMessage.GetLocalizedString(config.Name);
                        trinket.GetComponentInChildren<TMP_Text>().text = message;
                    }
                    else
                    {
                        Debug.LogWarning("Missing data for unlocked trinket '" + unlockedLevel.unlockKey + "'");
                    }
                    break;
                case "scenediff":
                    break;
                case "gameplayoption":
                    break;
            }

            ShowLast();
        }


        /// <summary>
        /// Adds a line with caller-supplied text, such as the ascension messages, in place of a
        /// message chosen by unlock type.
        /// </summary>
        private void AddOtherUnlockLine(string text)
        {
            GameObject trinket = Instantiate(unlockedItemLinePrefab, output);
            trinket.GetComponentInChildren<TMP_Text>().text = text;

            ShowLast();
        }

        /// <summary>
        /// Editor context menu entry that replays the animation the same way the Opened event does.
        /// </summary>
        [ContextMenu("Test play")]
        void TestPlay()
        {
            running = true;
            Time.timeScale = 1;
            StartCoroutine(UnlockAnimation());
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            if (ev.type == MenuEvent.Type.Opened)
            {
                running = true;
                Time.timeScale = 1;
                StartCoroutine(UnlockAnimation());
            }
        }
    }

}
