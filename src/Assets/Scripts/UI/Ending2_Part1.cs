/*
 * Drives a side-scrolling walk past a crowd. The player moves a camera target with axes,
 * screen-edge mouse hover or mouse dragging. Speech bubbles are placed on crowd heads, and the one
 * nearest the camera or cursor pops up. A reminder arrow appears after a period without movement.
 * Survivors from the team are spawned at random spacing. Passing the right end, or completing the
 * skip button, invokes onFinish once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviVan.Memorabilia;
using NorviVan.UI;
using JetBrains.Annotations;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

namespace NorviVan
{
    /// <summary>
    /// Receives input focus through InputFocusManager. While focus is withdrawn, the camera stops
    /// moving, but bubbles and the reminder still update.
    /// </summary>
    public class Ending2_1 : MonoBehaviour, InputFocusManager.IInputConsumer
    {
        public float movementSpeed = 10f;
        public float showDistance = 5f;
        public float hideDistance = 15f;
        public int maxBubbles = 10;
        public int widthMove = 900;
        public int survivorMinSpacing = 30;
        public float moveReminderPeriod = 10f;
        /// <summary>
        /// Id of the memorabilia group whose memo texts fill the bubbles.
        /// </summary>
        private const string FINAL_THOUGHTS_GROUP = "final_thoughts";
        
        public UnityEvent onFinish = new UnityEvent();
        
        public CrowdUpdater[] crowdLayers;
        public Camera camera;
        public Transform cameraTarget;

        private Player player;
        
        public GameObject textBubblePrefab;
        
        private BubbleEntry currentBubbleEntry;

        public GameObject survivorPrefab;
        public Transform survivorContainer;
        
        public GameObject moveRightArrow;
        private float reminderTimer;
        public Canvas canvas;
        public TimedButton skipButton;

        private bool done;
        private bool inputEnabled = true;
        
        private void Awake()
        {
            skipButton.gameObject.SetActive(true);
            // Completing the skip button ends the walk the same way as walking past the right
            // edge. Finish is guarded, so this cannot fire twice.
            skipButton.OnComplete.AddListener(() => Finish());
            
            SetupFromTeam();
        }

        /// <summary>
        /// Scrollable width minus one hide distance at each end. With the defaults this is 900 -
        /// 2*15 = 870.
        /// </summary>
        private int MinWidth()
        {
            return widthMove - 2 * (int)hideDistance;
        }

        /// <summary>
        /// Ties a bubble to the crowd head it sits on. showReasonMouse records which distance
        /// measure showed the bubble, and the same measure decides when it hides.
        /// </summary>
        private class BubbleEntry
        {
            public Transform placement;
            public TextBubble bubble;
            public string text;
            public bool showReasonMouse;
        }

        void OnEnable()
        {
            player = ReInput.players.GetPlayer(0);
            
            foreach (var c in crowdLayers)
            {
                c.SetWidthAtLeast(MinWidth());
            }
            
            SetupText();

            done = false;
            // Resetting done allows a re-enabled walk to finish again.
            reminderTimer = moveReminderPeriod;
        }

        private List<BubbleEntry> textEntries;

        private void SetupText()
        {
            textEntries = new List<BubbleEntry>();

            var heads = new List<Transform>();
            foreach (var c in crowdLayers)
            {
                foreach (var crowdGroup in c.GetComponentsInChildren<CrowdGroup>())
                {
                    foreach (var t in crowdGroup.heads)
                    {
                        heads.Add(t);
                    }
                }
            }
            
            // Heads from all layers are sorted left to right, so bubbles spread evenly across the
            // walk.
            heads.Sort((a, b) => a.position.x.CompareTo(b.position.x));

            var finalThoughts = SceneSingleton<GameplayResources>.instance.GetMapContent().memorabilia
                .FirstOrDefault(x => x.id == FINAL_THOUGHTS_GROUP);

            var memorabiliaTexts = new List<string>();
            foreach (var person in finalThoughts.memorabilia)
            {
                memorabiliaTexts.Add(person.memoText);
            }
            
            var choices = Math.Min(memorabiliaTexts.Count, maxBubbles);
            
            RandomExtensions.RandomChoice(new UnityRandomGenerator(), memorabiliaTexts, choices);
                
            // Spreads the bubbles over the sorted heads by integer division. With 20 heads and 10
            // texts, i=0 gives head 1 and i=9 gives 1+180/10=19. The clamp keeps the last index in
            // range.
            for (int i = 0; i < choices; i++)
            {
                int n = 1 + heads.Count * i / choices;
                n = Math.Clamp(n, 0, heads.Count - 1);
                var mainPlacement = heads[n];
                
                var newEntry = Instantiate(textBubblePrefab.GetComponent<TextBubble>(), canvas.transform);
                newEntry.transform.position = mainPlacement.position;

                BasicHintDisplay component = newEntry.GetComponentInChildren<BasicHintDisplay>();
                
                component.text.text = memorabiliaTexts[i];
                // Bubbles start collapsed (zero scale) and only pop up when selected in Update.
                newEntry.Hide();
                textEntries.Add(new BubbleEntry
                {
                    placement = mainPlacement,
                    bubble = newEntry,
                    text = memorabiliaTexts[i],
                });
            }
        }

        /// <summary>
        /// Moves cameraTarget horizontally and reports whether the input counts as deliberate
        /// movement (|axis| &gt; 0.1). A drag sets the position directly, so during a drag it
        /// replaces the axis result for that frame.
        /// </summary>
        private bool HandleMovement()
        {
            var pos = cameraTarget.transform.position;
            bool movingFast = false;
            
            float axisX = player.GetAxis(20) + player.GetAxis(1);
            
            // Consider forcing movement to edge of screen
            if (player.controllers.hasMouse && Cursor.visible)
            {
                var p = player.controllers.Mouse.screenPosition;
                var vp = Camera.main.ScreenToViewportPoint(p);

                // The outer 10% of the viewport on each side acts as a push zone. At vp.x = 0.05
                // this adds (0.05-0.1)/0.1 = -0.5, and at the very edge it adds -1.
                var range = 0.1f;
                var val = vp.x;
                if (val < range)
                {
                    axisX += (val - range) / range;
                }
                else if (val > 1f - range)
                {
                    axisX += (val - (1f - range)) / range;
                }
            }
            
            pos.x += axisX * movementSpeed * Time.deltaTime;
            if (Math.Abs(axisX) > 0.1)
            {
                movingFast = true;
            }

            if (player.controllers.hasMouse)
            {
                var m = player.controllers.Mouse;
                if (m.GetAnyButtonDown())
                {
                    // Remembers where the camera and cursor were when the button was pressed.
                    // Later positions are computed from these anchors, not accumulated per frame,
                    // so no drift builds up.
                    dragStart = pos.x;
                    dragMouseStart = m.screenPosition;
                    dragging = true;
                }

                if (dragging)
                {
                    var vec = m.screenPosition;

                    Vector3 MouseToWorld(Vector2 pixels)
                    {
                        return camera.ScreenToWorldPoint((Vector3)pixels);
                    }

                    var v0 = MouseToWorld(dragMouseStart);
                    var v1 = MouseToWorld(vec);

                    // The start point minus the current point makes the world follow the cursor:
                    // dragging left moves the camera right. Rounding keeps the drag on whole world
                    // units.
                    pos.x = dragStart + Mathf.Round((v0 - v1).x);
                }

                if (!m.GetAnyButton())
                {
                    dragging = false;
                }
            }

            cameraTarget.transform.position = pos;
            
            return movingFast;
        }

        private float dragStart;
        private Vector2 dragMouseStart;
        private bool dragging;
        
        /// <summary>
        /// Without a mouse, returns the horizontal distance from the camera target to the bubble's
        /// head. With a mouse, returns the world distance from the cursor to the head. If the
        /// cursor is hidden or there is no mouse, returns 100000, so the mouse-based check never
        /// reaches showDistance and a mouse-shown bubble hides.
        /// </summary>
        private float GetBubbleDistance(BubbleEntry entry, bool useMouse)
        {
            if (!useMouse)
            {
                return Math.Abs(cameraTarget.transform.position.x - entry.placement.position.x);
            }
            
            if (Cursor.visible && player != null && player.controllers.hasMouse)
            {
                var m = player.controllers.Mouse;
                return (camera.ScreenToWorldPoint(m.screenPosition) - entry.placement.position).magnitude;
            }

            return 100000f;
        }

        void Update()
        {
            // The crowd must cover the scroll range plus one screen width. With orthographicSize 5
            // at 16:9 this adds round(17.78) = 18, for 918.
            var minWidth = widthMove;
            {
                minWidth += Mathf.RoundToInt(2f * camera.orthographicSize * camera.aspect);
            }

            foreach (var c in crowdLayers)
            {
                c.SetWidthAtLeast(minWidth);
            }

            var pos = cameraTarget.transform.position;
            
            var movingFast = false;
            if (inputEnabled)
            {
                movingFast = HandleMovement();
                
                pos = cameraTarget.transform.position;
                if (!movingFast)
                {
                    // While idle or moving slowly, the camera snaps to whole units.
                    pos.x = MathF.Round(pos.x);
                }
                
                // Checked before the clamp, because after clamping x can no longer exceed
                // widthMove.
                if (pos.x > widthMove)
                {
                    Finish();
                }
                
                pos.x = Math.Clamp(pos.x, 0f, (float)widthMove);
                cameraTarget.transform.position = pos;
            }

            // Movement or dragging restarts the countdown. Otherwise the arrow is activated once
            // every moveReminderPeriod seconds of idling.
            if (movingFast || dragging)
            {
                reminderTimer = moveReminderPeriod;
            } 
            else
            {
                reminderTimer -= Time.deltaTime;
                if (reminderTimer < 0f)
                {
                    reminderTimer = moveReminderPeriod;

                    moveRightArrow.SetActive(true);
                }
            }

            // closest bubble
            if (currentBubbleEntry != null)
            {
                // Hide uses hideDistance, which is larger than showDistance (15 against 5 by
                // default). This gap keeps a bubble from flickering at the boundary.
                if (GetBubbleDistance(currentBubbleEntry, currentBubbleEntry.showReasonMouse) > hideDistance)
                {
                    currentBubbleEntry.bubble.StartHide();
                    currentBubbleEntry = null;
                }
            }
            
            // Camera-based selection only runs while the player is actively moving or dragging, so
            // standing still never changes the bubble by position.
            if (movingFast || dragging)
            {
                // non-mouse
                BubbleEntry select = null;
                var bestDist = -1f;
                
                foreach (var bubble in textEntries)
                {
                    var dist = GetBubbleDistance(bubble, false);
                    if (select == null || dist < bestDist)
                    {
                        bestDist = dist;
                        select = bubble;
                    }
                }

                // A new bubble only replaces the current one if it is a different entry and lies
                // within showDistance. The previous bubble collapses first.
                if (currentBubbleEntry != select && select != null && bestDist < showDistance)
                {
                    if (currentBubbleEntry != null)
                    {
                        currentBubbleEntry.bubble.StartHide();
                    }
                    currentBubbleEntry = select;
                    currentBubbleEntry.bubble.StartShow();
                    currentBubbleEntry.showReasonMouse = false;
                }
            }

            {
                // mouse
                BubbleEntry select = null;
                var bestDist = -1f;
                
                foreach (var bubble in textEntries)
                {
                    var dist = GetBubbleDistance(bubble, true);
                    if (select == null || dist < bestDist)
                    {
                        bestDist = dist;
                        select = bubble;
                    }
                }

                if (currentBubbleEntry != select && select != null && bestDist < showDistance)
                {
                    if (currentBubbleEntry != null)
                    {
                        currentBubbleEntry.bubble.StartHide();
                    }
                    currentBubbleEntry = select;
                    currentBubbleEntry.bubble.StartShow();
                    currentBubbleEntry.showReasonMouse = true;
                }
            }
            
        }

        /// <summary>
        /// Places the team's idle sprites left to right in shuffled order. Each one is offset by a
        /// random step of at least survivorMinSpacing.
        /// </summary>
        private void SetupFromTeam()
        {
            var session = Profile.GetSession();
            var mems = new List<PlayerCharacter>(session.teamMembers);
            Util.ShuffleList(ref mems);
            
            var data = SingletonTemplate<GameData>.instance.combatData;
            var totalWidth = MinWidth();

            // The upper bound on each step is the width divided evenly among members, but never
            // below minSpacing+3. For example, 870 width over 6 members gives 145, so each step
            // falls in [30, 145) under the integer Random.Range.
            int maxSpace = Math.Max(totalWidth / Math.Max(1, mems.Count), survivorMinSpacing + 3);
            
            int lastX = 0;
            foreach (var member in mems)
            {
                var unit = data.units.ItemById(member.combatID);
                if (unit == null)
                {
                    // Members with no combat unit are skipped without advancing lastX, so they
                    // leave no gap.
                    continue;
                }
                
                var idleSprite = unit?.visuals?.GetIdleSprite(SceneSingleton<ResourceManager>.instance);
                var r = Instantiate(survivorPrefab.GetComponent<SpriteRenderer>(), survivorContainer);
                r.sprite = idleSprite;

                lastX += UnityEngine.Random.Range(survivorMinSpacing, maxSpace);
                // The integer Random.Range excludes its maximum, so the vertical offset is -1 or
                // 0.
                r.transform.localPosition = new Vector3(lastX, UnityEngine.Random.Range(-1, 1));
            }
        }

        void Finish()
        {
            if (!done)
            {
                done = true;
                skipButton.gameObject.SetActive(false);
                onFinish?.Invoke();
            }
        }
        
        public string GetId()
        {
            return "ending2_1";
        }

        public void InputEnable(bool firstTime)
        {
            inputEnabled = true;
        }

        public void InputDisable(bool early = false)
        {
            inputEnabled = false;
        }
    }
}
