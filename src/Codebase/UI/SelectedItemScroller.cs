using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Rewired;

namespace NorviVan.UI {
    /// <summary>
    /// Scrolls the ScrollRect to whichever child the SelectedChildTracker reports.
    /// </summary>
    [Blackjack.Documentable("UI")] [RequireComponent(typeof(SelectedChildTracker))]
    public class SelectedItemScroller: MonoBehaviour {
        private SelectedChildTracker selectionTracker;

        public ScrollRect scrollRect;
        public Vector2 paddingMin;
        public Vector2 paddingMax;

        void Awake() {
            selectionTracker = GetComponent<SelectedChildTracker>();
            // Subscribed once and never removed; OnSelectionChanged checks enabled instead.
            selectionTracker.selectionChanged.AddListener(this.OnSelectionChanged);
        }

        public void ShowRect(RectTransform rect) {
            scrollRect.ShowRect(rect, paddingMin, paddingMax);
        }

        /// Scroll to show the tracked child.
        /// If force is true, also scroll to the currently selected object
        /// when it differs from the tracked child and lies within us.
        public void Refresh(bool force = false) {
            var selected = selectionTracker.CurrentSelectedChild;
            // CurrentSelectedChild is null for inactive children, so nothing scrolls in that case.
            if (selected) ShowRect(selected.transform as RectTransform);

            if (force) {
                var obj = EventSystem.current.currentSelectedGameObject;
                // The selected object is only followed when it lies somewhere inside this
                // transform.
                if (obj != selected && obj != null && obj.transform.IsChildOf(transform))
                    ShowRect(obj.transform as RectTransform);
            }
        }

        void OnEnable() {
            // Deal with layout changes
            this.Refresh(true);
            Util.RunNext(this, () => {this.Refresh(true);} );
        }

        public void OnSelectionChanged() {
            // Skips scrolling while disabled, since the listener stays attached.
            if (!this.enabled) return;
            this.Refresh(false);
        }
    }
}
