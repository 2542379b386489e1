/*
 * Scrolls the story journal upward like end credits, then drives the end-of-run flow.
 * RunGameOverSequence starts EndGameSequence. For a result other than Win, this first plays a fade
 * and outro text. It then opens the journal and fades the music as the scroll nears its end, using
 * the time estimate that Update keeps current. After the journal closes, it optionally shows
 * GameOverScreen, sends RunFinishedEvent, saves and returns to the main menu.
 */
using DG.Tweening;
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class JournalScroller : MonoBehaviour, IMenuEventHandler
    {
        /// <summary>
        /// Only Win versus not Win changes the flow here: it decides the flash and the victory flag
        /// passed to GameOverScreen. The full value is forwarded in RunFinishedEvent.
        /// </summary>
        public enum GameOverResult
        {
            Win = 0,
            Loose = 1,
            SideEnding = 2,
        }

        private bool gameEnded = false;
        public TMP_Text contentText;
        public RectTransform mover;

        private Rewired.Player player;

        public float speed = 10.0f;
        public float speedupMultiplier = 3.0f;
        public TimedButton skipButton;
        public ThankYouForPlaying thankYouPrefab;

        public SimpleMenu outroCutscene;

        /// <summary>
        /// Estimated seconds of scrolling left, recomputed every frame by Update and polled by
        /// EndGameSequence.
        /// </summary>
        private float scrollTimeRemaining = 10f;
        private bool endMessageOpened = false;

        public void Awake()
        {
            skipButton.OnComplete.RemoveAllListeners();
            // Completing a hold of the skip button closes the journal, just as scrolling past the
            // end does.
            skipButton.OnComplete.AddListener(Finish);
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            if (ev.type == MenuEvent.Type.Opened)
            {
                Init();
            }
        }


        private void OnEnable()
        {
            player = Rewired.ReInput.players.GetPlayer(0);
        }

        public void OpenJournal(bool _skipGameOverScreen)
        {
            gameEnded = _skipGameOverScreen;
            GetComponent<IMenu>().Open();
        }

        void Init()
        {
            // Resets the scroll to the top and rebuilds the text, with a styled heading per day
            // numbered from 1 followed by that day's records, one per line.
            mover.anchoredPosition = new Vector2(0.0f, 0.0f);

            StringBuilder text = new StringBuilder();
            GameSession session = Profile.GetSession();

            int day = 0;
            foreach (StoryJournal.JournalDayRecord rec in session.storyJournal.days)
            {
                text.AppendFormat("<style=JSH1>Day {0}</style>\n", day + 1);
                foreach (string str in rec.records)
                {
                    text.Append(str);
                    text.Append("\n");
                }
                day++;
            }

            contentText.text = text.ToString();
        }

        void Update()
        {
            float cur = speed;

            if (player != null && player.isPlaying && GetComponent<SimpleMenu>().InputEnabled)
            {
                float scroll = player.GetAxis(21);
                scroll += player.GetAxis(2);

                if (player.GetButton(3) || skipButton.isBeingHeld()) scroll -= 1.5f;
                // Negative scroll input speeds the text up. Example: speed 10, multiplier 3, skip
                // held with no axis input gives scroll -1.5, so cur = 10 × (1 + 4.5) = 55.
                // Positive axis input can make cur negative, which moves the text back.
                cur = speed * (1 + -scroll * speedupMultiplier);
            }

            mover.anchoredPosition = mover.anchoredPosition.AddY(cur * Time.deltaTime);

            RectTransform rect = transform as RectTransform;
            // Distance still to travel before the content has passed the top of this viewport. A
            // negative value means the whole journal has scrolled out.
            float height = mover.sizeDelta.y + rect.rect.height - mover.anchoredPosition.y;

            scrollTimeRemaining = height / cur;

            if (height < 0) Finish();

            // Copies the journal to the clipboard with the style tags removed.
            if (player?.GetButtonDown(37) ?? false)
            {
                string text = contentText.text;
                text = System.Text.RegularExpressions.Regex.Replace(text, "</?style[^>]*>", "");

                GUIUtility.systemCopyBuffer = text;
            }
        }

        /// <summary>
        /// Fades the story fader to opaque over 0.25 s, starting from this object's Image alpha (or
        /// 1 if it has none). The fader also takes input focus. The returned sequence starts paused
        /// and only plays once that fade ends: 0.5 s wait, wind sound, outro text fading in over
        /// 1.5 s, held 1.5 s, then faded out over 1.5 s.
        /// </summary>
        private Sequence GameOverFlash()
        {
            endMessageOpened = true;
            MultiUseFader fader = SceneSingleton<MapUI>.instance.storyFader.GetComponent<MultiUseFader>();
            fader.gameObject.SetActive(true);
            InputFocusManager.currentManager.Push(fader, true);

            SceneSingleton<MapUI>.instance.introText.color = Color.white.MakeTransparent();
            SceneSingleton<MapUI>.instance.introText.text = SceneSingleton<MapUI>.instance.outroMessage.GetLocalizedString();

            Sequence seq = DOTween.Sequence().Pause();
            seq.AppendInterval(0.5f);
            seq.AppendCallback(() =>
            {
                MusicHandler.currentHandler.PlayAudio(SceneSingleton<MapUI>.instance.windIntro, 1f);
            });
            seq.Append(SceneSingleton<MapUI>.instance.introText.DOFade(1.0f, 1.5f));
            seq.AppendInterval(1.5f);
            seq.Append(SceneSingleton<MapUI>.instance.introText.DOFade(0, 1.5f));
            seq.AppendCallback(() => { endMessageOpened = false; });

            fader.Fade(GetComponent<UnityEngine.UI.Image>()?.color.a ?? 1.0f, 1.0f, 0.25f, true, () =>
            {
                MusicHandler.currentHandler.FadeOutMusic(0.5f);
                seq.Play();
            });

            return seq;
        }

        private IEnumerator EndGameSequence(GameOverResult result)
        {

            if (result != GameOverResult.Win)
            {
                Sequence flashSeq = GameOverFlash();
                yield return flashSeq.WaitForCompletion();
            }
            else
            {
                SceneSingleton<MapUI>.instance.introText.text = "";
            }

            // open journal
            GameSession session = SessionRuntime.instance.Session;
            // Read before the journal opens, then used to decide whether the unlock summary
            // follows.
            bool haveUnlocks = session.UnlocksActive();
            SimpleMenu journalScrollerMenu = GetComponent<SimpleMenu>();

            // open our journal. It will auto scroll by itself and set scrollTimeRemaining
            OpenJournal(false);

            // prevent music fade due to initial 0 scroll time remaining
            scrollTimeRemaining = 1f;

            bool musicStopped = false;
            SceneSingleton<MapUI>.instance.storyFader.gameObject.SetActive(false);

            // fade music out and wait for everything to be displayed
            do
            {
                // Starts the music fade once, when less than one second of scrolling is left. The
                // loop ends when Finish closes the journal.
                if (!musicStopped && scrollTimeRemaining < 1f)
                {
                    MusicHandler.currentHandler.StartCoroutine(MusicHandler.FadeOut(MusicHandler.currentHandler.musicSource, 1f));
                    musicStopped = true;
                }
                yield return null;
            } while (journalScrollerMenu.state == IMenu.State.Opened);

            // open unlock summary, if unlocks active
            if (haveUnlocks)
            {
                // If the journal was skipped before the fade began, the music fades faster before
                // the unlock screen opens.
                if (!musicStopped)
                {
                    MusicHandler.currentHandler.StartCoroutine(MusicHandler.FadeOut(MusicHandler.currentHandler.musicSource, 0.5f));
                    musicStopped = true;
                }

                SimpleMenu unlockScreen = SceneSingleton<MapUI>.instance.gameOverScreen;
                unlockScreen.GetComponent<GameOverScreen>().Open(result == GameOverResult.Win);
                while (unlockScreen.state == IMenu.State.Opened)
                {
                    yield return null;
                }
            }

            ObserverEngineScene.Events.SendEvent<RunFinishedEvent>(null, new RunFinishedEvent
            {
                result = result
            });

            // Re-enables the fader that was hidden while the journal was shown.
            SceneSingleton<MapUI>.instance.storyFader.gameObject.SetActive(true);

            FinalizeSave();
        }

        private void FinalizeSave()
        {
            // Clears the active-run flag before saving. The scene switch happens in the save
            // callback, whatever its success value.
            Profile.GetSaveSlot().hasActiveRun = false;

            SingletonTemplate<SaveProcessor>.instance.RunSave(true, (bool good) =>
            {
                SingletonTemplate<SceneSwitcher>.instance.SwitchMainMenu(true);
            });
        }

        public void RunGameOverSequence(GameOverResult result)
        {
            // Runs on MapUI's component, so the sequence can keep going if this journal's object
            // is disabled when its menu closes.
            SceneSingleton<MapUI>.instance.StartCoroutine(EndGameSequence(result));
        }

        void Finish()
        {
            SimpleMenu menu = GetComponent<SimpleMenu>();
            // Update can call this every frame once the text has run out, so only the first call
            // while the menu is open closes it.
            if (menu.state != IMenu.State.Opened) return;

            menu.Close();
        }
    }
}
