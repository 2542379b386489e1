using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;

namespace NorviVan.UI {
    /// Attach to a parent to track the most-recently-selected child.
    [Blackjack.Documentable("UI")] public class SelectedChildTracker:
        MonoBehaviour,
            IChildSelectionHandler, // from SelectionReporter
            ISelectHandler
    {
        /// If true, only observe direct children.
        public bool onlyDirectChildren = true;
        /// <summary>
        /// Returns null for destroyed or inactive objects, so a hidden child reads as no selection.
        /// </summary>
        GameObject ReturnActiveObject(GameObject o) {
            if (o && o.activeInHierarchy)
                return o;
            return null;
        }

        private void OnEnable() {
            // Start at the current "selected" object if any.
            RefreshFromState();
            // Refreshes once now and once more through Util.RunNext.
            Util.RunNext(this, RefreshFromState);

            // SelectLast does nothing unless this parent object itself holds the selection.
            if (selectLastOnSelectThis) {
                SelectLast();
            }

            UpdateCursorPosition();
        }

        /// If enabled, the movement of the cursor is animated.
        /// 
        /// The cursor will fly from its current position to that of its target.
        /// 
        /// If the cursor is child of a moving object, will still work, although
        /// visual artifacts may occur.
        public bool animate = false;

        public bool setCursorParent = true;

        /// If true, when we select the parent object we select the last child instead.
        /// That is, if you move back up a menu, your new selection knows which object you were previously
        /// hovering over.
        public bool selectLastOnSelectThis = false;

        /// Which child should the cursor target?
        /// If true, the last selected child; otherwise the currently selected one.
        public bool useLastSelectedChild = false;

        /// Fires when the selected object is changed.
        public UnityEvent selectionChanged = new UnityEvent();

        /// Fires when the last selected object is changed.
        public UnityEvent lastSelectedChanged = new UnityEvent();

        public GameObject CurrentSelectedChild {
            get { return ReturnActiveObject(currentSelectedChild); }
        }

        public GameObject LastSelectedChild {
            get { return ReturnActiveObject(lastSelectedChild); }
        }

        /// The GameObject within this we moved to.
        private GameObject currentSelectedChild;

        /// The last GameObject within this we moved to.
        private GameObject lastSelectedChild;

        /// Offset of the cursor from the child.
        private Vector3 cursorOffset;

        public void UpdateCursorPosition() {
            if (cursor == null) return;

            var cursorRect = cursor.transform as RectTransform;

            // Both properties return null for inactive children, so the cursor is hidden until an
            // active child is tracked.
            var currentSelection = useLastSelectedChild ? LastSelectedChild : CurrentSelectedChild;
            if (currentSelection == null) {
                cursor.SetActive(false);
                return;
            }

            cursor.SetActive(true);

            // We wonder where we were, and/or if we were animating at all.
            var previousWorldPos = cursor.transform.position;
            // Animation is skipped when the cursor had no parent or an inactive one, because its
            // old position was not on screen.
            var wasAnimating = animate;

            if (setCursorParent) {
                if (cursor.transform.parent == null || !cursor.transform.parent.gameObject.activeInHierarchy)
                    wasAnimating = false;
                // ensure cursor is a child of the selection
                cursor.transform.SetParent(currentSelection.transform);
            }

            // Taken after reparenting; reparenting does not move the selection itself.
            var newWorldPos = currentSelection.transform.position;

            if (wasAnimating) {
                // animate the current transition
                // note that we don't change the anchors. this distorts the cursor trail.
                cursor.transform.position = currentSelection.transform.position;
                // Finishes any running tween first, so two tweens never drive the cursor transform
                // at once.
                if (cursorAnimation != null)
                    cursorAnimation.Complete();

                if (setCursorParent) {
                    // Tweens in the new parent's local space, from the old world position
                    // converted into that space, so it follows a moving parent. SetUpdate(true)
                    // runs it on unscaled time, so it still plays while timeScale is 0.
                    cursorAnimation = cursor.transform
                        .DOLocalMove(new Vector3(0f, 0f, 0f), 0.2f)
                        .From(currentSelection.transform.InverseTransformPoint(previousWorldPos))
                        .SetUpdate(true);
                }
                else {
                    cursorAnimation = cursor.transform
                        .DOMove(newWorldPos, 0.2f)
                        .From(previousWorldPos)
                        .SetUpdate(true);
                }
            }
            else {
                if (setCursorParent) {
                    // Places the cursor at its new parent's anchor point without changing its
                    // anchors.
                    cursorRect.anchoredPosition = new Vector2(0f, 0f);
                }
                else {
                    cursor.transform.position = currentSelection.transform.position;
                }
            }
        }

        /// Update to track a child of ours.
        public void UpdateCurrentSelected(GameObject newSelection) {
            // Events fire only on a real change; a null selection clears the current child but
            // never lastSelectedChild.
            if (newSelection != currentSelectedChild) {
                currentSelectedChild = newSelection;
                // lastSelectedChanged always fires before selectionChanged.
                if (currentSelectedChild != null && currentSelectedChild != lastSelectedChild) {
                    lastSelectedChild = currentSelectedChild;
                    lastSelectedChanged.Invoke();
                }

                selectionChanged.Invoke();

                if (cursor != null)
                    UpdateCursorPosition();
            }
        }

        public void RefreshFromState() {
            var currentlySelected = EventSystem.current?.currentSelectedGameObject;
            // Turns a destroyed object into a true null, because `?.` ignores Unity's
            // destroyed-object check.
            if (!currentlySelected) currentlySelected = null;
            // Walks up from the selected object to the direct child of this transform; ends at
            // null if the selection lies outside this object.
            var tr = currentlySelected?.transform;

            // only update if it changed
            if (tr != currentSelectedChild) {
                // find the child we touched
                while (tr != null && tr.parent != this.transform) {
                    tr = tr.parent;
                }

                // if we found it, record it
                if (tr?.transform?.parent == this.transform) {
                    UpdateCurrentSelected(tr.gameObject);
                }
            }
        }

        /// <summary>
        /// Reached through SelectionReporter. With onlyDirectChildren, a selected descendant is
        /// tracked as the direct child that holds it. Otherwise the target itself is tracked.
        /// </summary>
        public void OnSelectedChildChanged(ChildSelectionEvent ev) {
            // select the direct child of our object
            if (ev.selected && onlyDirectChildren) {
                var tr = ev.target.transform;
                while (tr != null && tr.parent != this.transform) {
                    tr = tr.parent;
                }

                if (tr?.transform?.parent == this.transform) {
                    UpdateCurrentSelected(tr.gameObject);
                }
            }
            else {
                // Any deselect clears the current child. In this branch, an outside target is also
                // tracked as it is.
                UpdateCurrentSelected(ev.selected ? ev.target : null);
            }
        }

        /// Adds a SelectionReporter to the child if it has none, so its
        /// selections are tracked.
        private static void AddComponent(GameObject child) {
            if (child.GetComponent<SelectionReporter>() == null)
                child.AddComponent<SelectionReporter>();
        }

        /// <summary>
        /// Falls back to the first child only when that child is active and has a Selectable;
        /// otherwise the selection stays on this object.
        /// </summary>
        void SelectLast() {
            if (EventSystem.current.currentSelectedGameObject == gameObject) {
                var last = LastSelectedChild;
                if (last != null) {
                    EventSystem.current.SetSelectedGameObject(last);
                }
                else if (transform.childCount > 0) {
                    // best effort
                    var first = transform.GetChild(0);
                    if (first != null && first.gameObject.activeInHierarchy) {
                        if (first.GetComponent<Selectable>()) {
                            EventSystem.current.SetSelectedGameObject(first.gameObject);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Waits one frame because OnSelect runs inside SetSelectedGameObject. Changing the
        /// selection during that call is refused by the EventSystem.
        /// </summary>
        IEnumerator ProcessSelectLast() {
            yield return null;
            SelectLast();
        }

        public void OnSelect(BaseEventData eventData) {
            if (selectLastOnSelectThis) {
                StartCoroutine(ProcessSelectLast());
            }
        }

        Tween cursorAnimation;
        public GameObject cursor;
    }
}
