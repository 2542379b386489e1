/*
 * Runs the main menu. On start it shows the build version and starts the menu soundtrack, and each
 * time the menu is enabled it decides whether the continue button is visible. Continue and
 * new-game requests start coroutines that load a save slot through Profile. When the load is
 * incompatible, they wait on ConfirmWindow answers. They then switch to the map scene, open
 * character selection, or give input back to the menu. Both paths read and change the profile's
 * lastActiveSession and the per-slot sessionDescriptions flags, so the checks in CanContinue,
 * Continue and MaybeNewGame must stay in step.
 */
using NorviVan.Data;
using System.Collections;
using NorviVan.Achievements;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

namespace NorviVan.UI
{
    public class MainMenu : MonoBehaviour
    {
        public SimpleMenu OptionsMenu;
        public TMPro.TMP_Text versionField;
        public GameObject continueButton;
        private static bool greetingShown;
        public SimpleMenu greetingWindow;
        public AudioClip menuMusic;
        public CharacterSelectionMenu characterMenu;

        public ConfirmWindow confirmWindow;
        public GameObject[] noDemoObj;
        
        /// <summary>
        /// Localized texts shown in the confirm window, one for each load outcome that needs a
        /// message or a yes/no question.
        /// </summary>
        [SerializeField] private Messages messages;
        [System.Serializable]
        private class Messages
        {
            public LocalizedString saveTooNew;
            public LocalizedString saveTooOld;
            public LocalizedString saveBad;

            public LocalizedString runWipe;
            
            public LocalizedString existingSave;
            public LocalizedString confirmWipe;
        }

        private InputFocusManager.InputBlocker inputBlocker = new InputFocusManager.InputBlocker();

        /// <summary>
        /// LoadSession and MaybeNewGame run on this behaviour instead of the menu itself, so their
        /// lifetime follows that object's active state rather than this one's.
        /// </summary>
        public MonoBehaviour coroutineRunner;

        // Start is called before the first frame update
        private void Start()
        {
            RefreshVersion();
            MusicHandler.currentHandler.Connect(Profile.GetSettings());
            MusicHolder.instance.SetSoundtrackGroup("main_menu");
            MusicHolder.instance.PlayRandomSoundtrack();
        }

        private void OnEnable()
        {
            // OnEnable runs again each time the menu is shown, so the button tracks the latest
            // save state; demo mode hides it and every object in noDemoObj.
            continueButton.SetActive(CanContinue() && !(DevTools.DemoMode));
            if (DevTools.DemoMode)
            {
                foreach (var item in noDemoObj)
                {
                    item.SetActive(false);
                }
            }
        }

        /// <summary>
        /// True only when lastActiveSession is a valid slot index and that slot is neither empty
        /// nor without an active run; Continue repeats the same test before loading.
        /// </summary>
        bool CanContinue()
        {
            ProfileData d = Profile.GetData();
            if (!(d.ValidSessionIndex(d.lastActiveSession)))
            {
                return false;
            }
            if (d.sessionDescriptions[d.lastActiveSession].empty || (!(d.sessionDescriptions[d.lastActiveSession].hasActiveRun)))
            {
                return false;
            }
            return true;
        }

        void RefreshVersion()
        {
            versionField.text = "Version: " + Application.version + " " + VersionInfo.Info;
        }

        /// <summary>
        /// Fades to black, loads the slot, and settles incompatible results with the player before
        /// deciding where to go; the caller has already disabled menu input, and only the failure
        /// branch gives it back.
        /// </summary>
        IEnumerator LoadSession(int session)
        {
            Profile p = Profile.getInstance();
            bool doneFading = false;
            // Fades from 0 to 1 over 0.3 seconds with clicks blocked and the loading flag set; the
            // coroutine waits for the callback so the load happens while the screen is covered.
            Fader.instance.Fade(0f, 1f, 0.3f, true, loading: true, delegate
            {
                doneFading = true;
            });
            yield return new WaitUntil(() => doneFading);
            Profile.SaveLoadResult loadResult = p.LoadSession(session);
            bool callbackDone;
            // Only the Question callbacks set wipeAccepted, so TooNew and OtherError are only
            // reported and never lead to a forced load.
            bool wipeAccepted = false;

            switch (loadResult)
            {
                case Profile.SaveLoadResult.TooNew:
                    callbackDone = false;
                    confirmWindow.Message(messages.saveTooNew.GetLocalizedString(), delegate (bool accepted)
                    {
                        callbackDone = true;
                    });
                    yield return new WaitUntil(() => callbackDone);
                    break;

                case Profile.SaveLoadResult.OtherError:
                    callbackDone = false;
                    confirmWindow.Message(messages.saveBad.GetLocalizedString(), delegate (bool accepted)
                    {
                        callbackDone = true;
                    });
                    yield return new WaitUntil(() => callbackDone);
                    break;

                case Profile.SaveLoadResult.TooOld:
                    callbackDone = false;
                    confirmWindow.Question(messages.saveTooOld.GetLocalizedString(), delegate (bool accepted)
                    {
                        wipeAccepted = accepted;
                        callbackDone = true;
                    });
                    yield return new WaitUntil(() => callbackDone);
                    break;
                case Profile.SaveLoadResult.RunTooOld:
                    callbackDone = false;
                    confirmWindow.Question(messages.runWipe.GetLocalizedString(), delegate (bool accepted)
                    {
                        wipeAccepted = accepted;
                        callbackDone = true;
                    });
                    yield return new WaitUntil(() => callbackDone);
                    break;
            }

            // A forced reload replaces loadResult, so if forcing still fails, control falls into
            // the failure branch below.
            if ((loadResult != Profile.SaveLoadResult.Ok) && wipeAccepted)
            {
                loadResult = p.LoadSession(session, force: true);
            }

            if (loadResult == Profile.SaveLoadResult.Ok)
            {
                SaveSlot slot = p.activeSlot;
                // A slot with an active run sets up onboarding, runtime rules, achievements and
                // autosave from the slot before the map scene loads; a slot without one fades back
                // in at once (duration 0) and opens character selection instead.
                if (slot.hasActiveRun)
                {
                    OnboardingSystem.instance.InitFromSave(slot);
                    SessionRuntime.Clear();
                    SessionRuntime.instance.SetupGameRules();
                    AchievementTracker.instance.Setup(slot);
                    SaveProcessor.instance.ResetAutoSaveTimer();
                    SaveProcessor.instance.EnableAutosave();
                    SceneSwitcher.instance.SwitchScene(SceneSwitcher.MAP_SCENE);
                }
                else
                {
                    Fader.instance.Fade(1f, 0f, 0f, blockClicks: true, loading: false, delegate
                    {
                        characterMenu.Open();
                    });
                }
            }
            else
            {
                // Failure path: fade back in and re-enable the menu input that Continue disabled,
                // so the menu is usable again.
                Fader.instance.Fade(1f, 0f, 0f, blockClicks: true, loading: false, delegate
                {
                    GetComponent<SimpleMenu>().InputEnable(firstTime: false);
                });
                Debug.Log(string.Format("Loading save {0} failed", session));
            }
        }

        /// <summary>
        /// Input is disabled before the coroutine starts so the player can't trigger a second load
        /// while the fade runs.
        /// </summary>
        public void Continue()
        {
            ProfileData d = Profile.getInstance().data;
            int index = d.lastActiveSession;
            if (d.ValidSessionIndex(index) && (!d.sessionDescriptions[index].empty) && d.sessionDescriptions[index].hasActiveRun)
            {
                GetComponent<SimpleMenu>().InputDisable();
                coroutineRunner.StartCoroutine(LoadSession(index));
            }
            else
            {
                Debug.LogWarning("Can't continue save not properly setup");
            }
        }

        /// <summary>
        /// Prepares the last used slot for a new game, or slot 0 when that index is invalid, asking
        /// before anything that can be continued or must be discarded.
        /// </summary>
        IEnumerator MaybeNewGame()
        {
            Profile p = Profile.getInstance();
            ProfileData d = p.data;
            int index = d.lastActiveSession;
            if (!d.ValidSessionIndex(index))
            {
                index = 0;
            }
            Profile.SaveLoadResult loadResult = Profile.SaveLoadResult.OtherError;
            bool callbackDone;
            bool confirmed = false;

            // Slot marked empty but not fresh: if loading gives anything other than Ok or
            // OtherError, the slot is flagged as holding an active run and the player is offered
            // to continue it; the coroutine ends whether or not they accept, and the flags stay
            // changed.
            if (d.sessionDescriptions[index].empty && (!d.sessionDescriptions[index].fresh))
            {
                loadResult = p.LoadSession(index);
                if (loadResult != Profile.SaveLoadResult.OtherError && loadResult != Profile.SaveLoadResult.Ok)
                {
                    callbackDone = false;
                    d.lastActiveSession = index;
                    d.sessionDescriptions[index].empty = false;
                    d.sessionDescriptions[index].hasActiveRun = true;
                    confirmWindow.Question(messages.existingSave.GetLocalizedString(), delegate (bool accepted)
                    {
                        confirmed = accepted;
                        callbackDone = true;
                    });
                    yield return new WaitUntil(() => callbackDone);
                    if (confirmed)
                    {
                        coroutineRunner.StartCoroutine(LoadSession(index));
                    }
                    yield break;
                }
            }
            else
            {
                // Otherwise RunTooOld is retried with force, and any remaining non-Ok result asks
                // before wiping; declining ends the coroutine without touching the slot.
                loadResult = p.LoadSession(index);
                if (loadResult == Profile.SaveLoadResult.RunTooOld)
                {
                    loadResult = p.LoadSession(index, force: true);
                }
                if (loadResult != Profile.SaveLoadResult.Ok)
                {
                    callbackDone = false;
                    confirmed = false;
                    confirmWindow.Question(messages.confirmWipe.GetLocalizedString(), delegate (bool accepted)
                    {
                        confirmed = accepted;
                        callbackDone = true;
                    });
                    yield return new WaitUntil(() => callbackDone);
                    if (!confirmed)
                    {
                        yield break;
                    }
                }
            }

            // Any non-Ok result that reaches here resets the slot to a new SaveSlot. For example,
            // an accepted TooOld wipe resets it and opens character selection, while OtherError
            // also resets it and, before the first game has been started, begins a new game with
            // the tutorial forced.
            bool wipe = loadResult == Profile.SaveLoadResult.OtherError;
            if (loadResult != Profile.SaveLoadResult.Ok)
            {
                d.SetSession(index, new SaveSlot());
            }

            if (wipe && (!Profile.getInstance().data.startedFirstGame))
            {
                characterMenu.NewGame(forceTutorial: true);
            }
            else
            {
                characterMenu.Open();
            }
        }
        public void OpenCharacterSelectionWindow()
        {
            coroutineRunner.StartCoroutine(MaybeNewGame());
        }

        public void OpenOptions()
        {
            OptionsMenu.Open();
        }
        public void SocilaMediaYoutube()
        {
            Application.OpenURL("https://www.youtube.com/c/ExampleStudio");
        }
        public void SocilaMediaTwitter()
        {
            Application.OpenURL("https://twitter.com/ExampleStudio");
        }
        public void SocilaMediaDiscord()
        {
            Application.OpenURL("https://discordapp.com/invite/examplestudio");
        }
        /// <summary>
        /// Opens the same store page twice, once as a web link and once through the client's
        /// protocol link.
        /// </summary>
        public void Wishlist()
        {
            Application.OpenURL("https://store.steampowered.com/app/1968630/Stories_from_the_Outbreak");
            Application.OpenURL("steam://openurl/https://store.steampowered.com/app/1968630/Stories_from_the_Outbreak");
        }
        private void OnDestroy()
        {
        }
        /// <summary>
        /// Application.Quit has no effect when running inside the editor.
        /// </summary>
        public void Exit()
        {
            Application.Quit();
        }
    }
}
