using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Rewired;
using UnityEngine.Events;

namespace NorviVan.UI {
    /// Implements a button that requires holding for N seconds to press.
    [Blackjack.Documentable("UI")] public class TimedButton: Button, IPointerEnterHandler
    {
        /// Time required to hold button before button click.
        public float time = 0.8f;

        /// Event called when the button is successfully held down.
        public UnityEvent OnComplete = new UnityEvent();

        /// Time already counted as held when the timer starts.
        public float startTime = 0;

        public UnityEngine.UI.Image progressFiller;
        public bool reverseFill = false;

        /// if showOnHover is true, the indicator is shown when hovering over it
        /// and then hides after a certain amount of time.
        public float autoHideTimeout = 5f;
        /// <summary>
        /// Private and never changed here, so hovering always resets the auto-hide timer.
        /// </summary>
        private bool showOnHover = true;

        private Rewired.Player player;
        public string actionKey;
        public CanvasGroup autoHide;

        // time remaining until the autohider will fade out
        float showTimeRemaining = 0f;

        /// <summary>
        /// Counts down from time - startTime. With time 0.8 and startTime 0.3, it starts at 0.5, so
        /// the filler begins at 0.375.
        /// </summary>
        float timeRemainging;

        public bool isBeingHeld() {
            return wasPressed;
        }

        public void AnimatePress(bool down) {
            DoStateTransition(
                down ? SelectionState.Pressed : SelectionState.Normal,
                false
            );
        }

        protected override void OnEnable () {
            base.OnEnable();
            ResetTimer();
            wasPressed = false;
            // Input comes from player 0, looked up again on every enable.
            player = ReInput.players.GetPlayer(0);
        }

        protected override void OnDisable () {
            base.OnDisable();
            wasPressed = false;
            ResetTimer();
        }

        // Sets the timer back to its starting state
        void ResetTimer() {
            timeRemainging = time - startTime;
            actionPerformed = false;
            if (progressFiller != null) {
                progressFiller.enabled = false;
            }
        }

        void RecalculateProgress() {
            // Fill is the fraction held, e.g. time 0.8 and 0.2 remaining gives 0.75. reverseFill
            // shows the fraction still left.
            float progress = timeRemainging / time;
            if (!reverseFill) {
                progress = 1f - progress;
            }

            if (progressFiller != null) {
                progressFiller.fillAmount = progress;
                progressFiller.enabled = true;
            }
        }

        public override void OnPointerEnter(PointerEventData eventData) {
            base.OnPointerEnter(eventData);
            if (showOnHover)
                ResetAutoHide();
        }

        public void ResetAutoHide() {
            showTimeRemaining = autoHideTimeout;
        }

        /// <summary>
        /// Does nothing without autoHide. A negative time keeps alpha at 0 until ResetAutoHide is
        /// called.
        /// </summary>
        public void Hide() {
            if (autoHide) {
                wasPressed = false;
                showTimeRemaining = -1f;
                autoHide.alpha = 0f;
            }
        }

        bool wasPressed = false;
        bool actionPerformed = false; // true if OnComplete has been called this press
        /// <summary>
        /// After an early release, the timer runs back up to time, then resets.
        /// </summary>
        bool timerGoingDown = false; // only one direction's animation will occur (either up from zero, or down from max)
        void Update () {
            if (interactable) {
                if (IsPressed() && !wasPressed) {
                    wasPressed = true;
                    timerGoingDown = true;
                    ResetTimer();
                }

                // A press is released only when neither the pointer nor the action key is held.
                bool releasePress = !IsPressed();

                if (!string.IsNullOrEmpty(actionKey)) {
                    if (player?.isPlaying ?? false) {
                        bool inputDown = player.GetButton(actionKey);

                        // should be true for exactly one frame during buttonDown to buttonHeld transition
                        if (player.GetButtonDown(actionKey) && inputDown && !wasPressed) {
                            wasPressed = true;
                            timerGoingDown = true;
                            AnimatePress(true);
                            ResetTimer();
                        }

                        releasePress &= !inputDown;
                    }
                }

                if (releasePress && wasPressed) {
                    wasPressed = false;
                    AnimatePress(false);
                }
            }
            // ensure that wasPressed in false while interactibility is disabled
            else if (wasPressed) {
                wasPressed = false;
            }

            if (autoHide) {
                if (wasPressed) {
                    ResetAutoHide();
                } else {
                    // The auto-hide countdown uses scaled time, unlike the hold timer.
                    showTimeRemaining -= Time.deltaTime;
                }
                // Fades over the last 10%. With timeout 5, it fades during the final 0.5 s, and at
                // 0.25 s left alpha is 0.5.
                if (showTimeRemaining >= 0f && showTimeRemaining < autoHideTimeout * 0.1f) {
                    // transition to 0 in last 10%
                    autoHide.alpha = showTimeRemaining / (autoHideTimeout * 0.1f);
                }
                else if (showTimeRemaining < 0f) {
                    autoHide.alpha = 0f;
                }
                else {
                    autoHide.alpha = 1f;
                }
            }

            if (!actionPerformed) {
                if (wasPressed) {
                    // Unscaled time lets a hold complete while timeScale is 0.
                    timeRemainging -= Time.unscaledDeltaTime;
                    if (timeRemainging < 0f) {
                        // OnComplete fires once per press. actionPerformed stays set until the
                        // next press resets the timer, so the filler does not drain after
                        // completion.
                        actionPerformed = true;
                        OnComplete?.Invoke();
                    }
                    RecalculateProgress();
                } else if (timerGoingDown) {
                    timeRemainging += Time.unscaledDeltaTime;
                    // when the timer final reaches zero, should go back into ready state
                    if (timeRemainging >= time) {
                        timerGoingDown = false;
                        ResetTimer();
                        return;
                    }
                    RecalculateProgress();
                }
            }
        }
    }
}
