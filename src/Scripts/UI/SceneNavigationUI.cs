/*
 * Scene-wide singleton that provides a second, directional focus mode over receivers registered
 * through an event. StartInteraction clears the shared event and broadcasts it so listeners add
 * screen-space items; it then filters them by group and by a raycast at each rect's center, picks
 * a first target and turns off the event system's navigation events. While active, Update reads
 * the focus stick and, once per repeat interval, moves to the candidate that scores highest for
 * that direction. Select drives the receivers' Select and Deselect and places one shared cursor
 * instance over the target on this object's Canvas. StopInteraction deselects and restores
 * navigation events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviVan;
using NorviVan.UI;
using Rewired;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Actions = NorviVan.RewiredConsts.Action;

namespace NorviVan.UI
{
    public class ExtraNavigationSystem : SceneSingleton<ExtraNavigationSystem>
    {
        public RectTransform cursorPrefab;
        /// <summary>
        /// When true, Update itself starts a pass when FocusCombatAction is pressed and stops it on
        /// release; otherwise callers use CheckExtraNav or StartInteraction and StopInteraction.
        /// </summary>
        public bool defaultNavigation = false;

        [Serializable]
        public class CommonOptions
        {
            public int group;
            public bool excludeFromDefault;

            public bool enableExtraNavigation = true;

            /// <summary>
            /// Examples: disabled options always give false; an event with NO_GROUP accepts every
            /// receiver not excluded from default; an event with group 2 rejects a receiver in
            /// group 1.
            /// </summary>
            public bool ShouldUse(ExtraNavigationStartEvent ev)
            {
                if (!enableExtraNavigation)
                {
                    return false;
                }
                if (ev.group == NO_GROUP)
                {
                    if (excludeFromDefault)
                    {
                        return false;
                    }
                }
                else if (group != ev.group)
                {
                    return false;
                }

                return true;
            }

        }

        /// <summary>
        /// rect is in screen space; obj is optional and is used for the raycast filter and the
        /// CanvasGroup walk; component casts selectable to MonoBehaviour because Update reads its
        /// isActiveAndEnabled.
        /// </summary>
        public class NavReceiverItem
        {
            public RectTransform obj;
            public IExtraSelectables selectable;
            public MonoBehaviour component => (MonoBehaviour)selectable;
            public Rect rect;
            public int group;
            public System.Object data;
        }

        public class ExtraNavigationStartEvent
        {
            public int group;
            public List<NavReceiverItem> interactables = new List<NavReceiverItem>();
        }

        public interface IExtraSelectables
        {
            public void Select(NavReceiverItem target, ExtraNavigationSystem navSystem);
            public void Deselect();
        }

        /// <summary>
        /// A group of -1 means no group filter is applied when the pass starts.
        /// </summary>
        public const int NO_GROUP = -1;
        public const int TRINKET_GROUP = 1;
        public const int TIMELINE_GROUP = 2;
        public const int ABILITY_GROUP = 3;

        bool active = false;

        NavReceiverItem currentTarget;

        RectTransform cursor;

        Player player;

        public bool Active => active;

        public void OnEnable()
        {
            player = ReInput.players.GetPlayer(0);
        }

        /// <summary>
        /// Reused across passes; its list is filled in StartInteraction and read by Update and
        /// SelectBest until the next start.
        /// </summary>
        ExtraNavigationStartEvent ev = new ExtraNavigationStartEvent();

        public void Update()
        {
            if (player == null)
            {
                return;
            }

            // temporary navigation switch
            if (defaultNavigation)
            {
                if (player.GetButtonDown((int)Actions.FocusCombatAction))
                {
                    StartInteraction();
                }
                if (player.GetButtonUp((int)Actions.FocusCombatAction))
                {
                    StopInteraction();
                }
            }
            if (active)
            {
                // Unscaled time keeps directional moves working while the time scale is zero.
                repeatTimer -= Time.unscaledDeltaTime;

                Vector2 aggregateInput = player.GetAxis2D((int)Actions.FocusMoveHorizontal, (int)Actions.FocusMoveVertical);
                // Releasing the stick below half deflection zeroes the timer, so the next push
                // moves at once; holding it repeats a move every REPEAT_TIME (0.2 s).
                if (aggregateInput.magnitude <= 0.5f)
                {
                    repeatTimer = 0;
                    return;
                }
                if (repeatTimer <= 0.0)
                {
                    NavReceiverItem best = null;
                    // Starts at 0, so only candidates with a positive score can be chosen;
                    // CalcScore gives -1 to the current target, to targets behind it and when
                    // nothing is selected.
                    float score = 0;
                    foreach (var item in ev.interactables)
                    {
                        if (!ValidTarget(item))
                        {
                            continue;
                        }

                        var itemScore = CalcScore(item, aggregateInput);


                        if (!item.component.isActiveAndEnabled)
                        {
                            continue;
                        }
                        if (itemScore <= score)
                        {
                            continue;
                        }

                        best = item;
                        score = itemScore;
                    }

                    if (best != null)
                    {
                        repeatTimer = REPEAT_TIME;
                        Select(best);
                    }
                }
            }
        }

        const float REPEAT_RATE = 5f;
        const float REPEAT_TIME = 0.2f;
        float repeatTimer = 0f;
        /// <summary>
        /// Score is dot(moveDir, d) / |d|², which favours targets both close and aligned. Example
        /// with moveDir (1, 0): d = (2, 0) scores 0.5, d = (1, 1) scores 0.5, d = (4, 0) scores
        /// 0.25; on a tie, Update keeps the earlier item because it requires a strictly higher
        /// score.
        /// </summary>
        float CalcScore(NavReceiverItem target, Vector2 moveDir)
        {
            if (currentTarget == null)
            {
                return -1;
            }

            if (target == currentTarget)
            {
                return -1;
            }

            Vector2 targetDir = target.rect.center - currentTarget.rect.center;

            var dotProduct = Vector2.Dot(moveDir, targetDir);
            if (dotProduct <= 0)
            {
                return -1;
            }

            dotProduct /= targetDir.sqrMagnitude;

            return dotProduct;
        }

        public void StartInteraction(int group = NO_GROUP)
        {
            ev.interactables.Clear();
            ev.group = group;
            ObserverEngineScene.Events.SendEvent(this, ev);

            // With a group given, items whose own group differs are dropped even if a listener
            // added them.
            ev.interactables.RemoveAll(x => group != NO_GROUP && x.group != group);
            // Items whose obj has a Graphic are dropped when Graphic.Raycast at the rect center
            // with no camera fails; items without obj or without a Graphic are kept.
            ev.interactables.RemoveAll(x =>
            {
                if (x.obj != null)
                {
                    var graphObj = x.obj.GetComponent<Graphic>();
                    if (graphObj != null)
                    {
                        Vector2 center = x.rect.center;
                        if (!graphObj.Raycast(center, null))
                        {
                            return true;
                        }
                    }
                }

                return false;
            });

            active = true;
            SelectBest();
            // Standard UI navigation events stay off until StopInteraction turns them back on.
            EventSystem.current.sendNavigationEvents = false;
        }

        /// <summary>
        /// Meant to be polled every frame with a group and an action id: a press starts a pass for
        /// that group and a release stops it.
        /// </summary>
        public void CheckExtraNav(int group, int action)
        {
            var instance = SceneSingleton<ExtraNavigationSystem>.instance;

            if (player.GetButtonDown(action))
            {
                StartInteraction(group);
            }
            if (player.GetButtonUp(action))
            {
                StopInteraction();
            }
        }

        /// <summary>
        /// Walks from obj up through RectTransform parents: the first non-interactable CanvasGroup
        /// rejects the item, and a group that ignores parent groups accepts it and ends the walk. A
        /// null obj or reaching a non-RectTransform parent also accepts it.
        /// </summary>
        bool ValidTarget(NavReceiverItem potentialTarget)
        {
            for (var obj = potentialTarget.obj; obj != null; obj = obj.parent as RectTransform)
            {
                var canvasGroup = obj.GetComponent<CanvasGroup>();
                if (canvasGroup != null)
                {
                    if (!canvasGroup.interactable)
                    {
                        return false;
                    }

                    if (canvasGroup.ignoreParentGroups)
                    {
                        return true;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Chooses the first target in this order: an item whose rect min corner lies inside the
        /// currently selected object's screen rect, then an item overlapping that rect, then the
        /// item with the nearest center by squared distance; without a selected RectTransform
        /// object, it takes the first valid item.
        /// </summary>
        void SelectBest()
        {
            // no targets
            if (ev.interactables.Count == 0)
            {
                return;
            }
            var currentSelected = EventSystem.current.currentSelectedGameObject;
            // select item included with current selection first!
            if (currentSelected != null)
            {
                var objTransform = currentSelected.transform as RectTransform;
                if (objTransform != null)
                {
                    Rect currentRect = TooltipEngine.RectTransformToScreen(objTransform);

                    // try interactables included in selected object
                    foreach (var item in ev.interactables)
                    {
                        if (!ValidTarget(item))
                        {
                            continue;
                        }

                        if (currentRect.Contains(item.rect.min))
                        {
                            Select(item);
                            return;
                        }
                    }

                    // try interactables that overlap selected object
                    foreach (var item in ev.interactables)
                    {
                        if (!ValidTarget(item))
                        {
                            continue;
                        }

                        if (currentRect.Overlaps(item.rect))
                        {
                            Select(item);
                            return;
                        }
                    }

                    // get closest otherwise
                    NavReceiverItem best = null;
                    float bestScore = -1;
                    foreach (var item in ev.interactables)
                    {
                        if (!ValidTarget(item))
                        {
                            continue;
                        }

                        var diff = (item.rect.center - currentRect.center);
                        var diffMag = diff.sqrMagnitude;

                        if (best == null || diffMag < bestScore)
                        {
                            best = item;
                            bestScore = diffMag;
                        }
                    }
                    // If no item is valid, best stays null, and Select(null) only clears the
                    // current target.
                    Select(best);
                    return;
                }
            }

            foreach (var item in ev.interactables)
            {
                if (!ValidTarget(item))
                {
                    continue;
                }

                Select(item);
                return;
            }
        }

        void Select(NavReceiverItem target)
        {
            // Reselecting the same target is a no-op, so its hint and pointer enter are not sent
            // twice.
            if (currentTarget == target)
            {
                return;
            }

            if (currentTarget != null)
            {
                Deselect();
            }

            currentTarget = target;

            if (currentTarget == null)
            {
                return;
            }

            currentTarget?.selectable?.Select(currentTarget, this);

            if (cursor == null)
            {
                // The cursor is created once under this object and afterwards only shown, hidden
                // and moved.
                cursor = Instantiate(cursorPrefab, transform);
                cursor.localScale = Vector3.one;
            }
            cursor.gameObject.SetActive(true);
            var rect = currentTarget.rect;

            rect = TooltipEngine.ScreenToCanvas(rect, this.GetComponent<Canvas>());

            // Grows the rect by one canvas unit on each side, for example (10, 20, 30, 40) becomes
            // (9, 19, 32, 42).
            rect.size += new Vector2(2, 2);
            rect.position -= Vector2.one;

            cursor.sizeDelta = rect.size;
            cursor.anchoredPosition = rect.position;
        }

        void Deselect()
        {
            if (currentTarget != null && currentTarget.selectable != null)
            {
                currentTarget.selectable.Deselect();
            }
            currentTarget = null;
            if (cursor)
            {
                cursor.gameObject.SetActive(false);
            }
        }

        public void StopInteraction()
        {
            Deselect();
            active = false;
            EventSystem.current.sendNavigationEvents = true;
        }

    }
}
