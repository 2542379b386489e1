using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace NorviVan.UI {
    /// Tab-controller / radio-button-group.
    [Blackjack.Documentable("UI")] public class TabManager: MonoBehaviour {
        [System.Serializable]
        public struct TabConfig {
            /// The tab control to click to select this tab
            public Button tabButton;
            /// The content control that shows when this tab is activated
            public GameObject tabContent;
        }

        public int Index {
            get { return index; }
        }

        // Rewire various things.
        public void RelinkEvents(bool clearOld = false) {
            // Update wiring
            foreach (var pair in tabs) {
                // RemoveAllListeners clears only listeners added in code; listeners set in the
                // inspector remain.
                pair.tabButton.onClick.RemoveAllListeners();
            }

            for (int i = 0; i < tabs.Length; ++i) {
                // Copies the loop variable, so each closure keeps its own tab index.
                int capture = i;
                tabs[i].tabButton.onClick.AddListener(() => {
                    SelectTab(capture);
                });
            }
        }

        void Start() {
            if (linkEvents) {
                RelinkEvents(false);
            }
        }


        void ShowTab(TabConfig tab, bool show) {
            if (tab.tabContent != null) {
                tab.tabContent.gameObject.SetActive(show);
            }
            if (selectedSprite != null) {
                // When selectedSprite is set, every tab button must have an Image.
                tab.tabButton.GetComponent<Image>().sprite = show ? selectedSprite : normalSprite;
            }
        }

        void ShowTab(int p) {
            // An out-of-range index falls back to tab 0. tabChanged fires even when the tab is
            // unchanged.
            index = p;
            if (index < 0 || index >= tabs.Length)
                index = 0;

            // Listeners run before visibility switches, so they see the new Index but the old
            // content state.
            tabChanged?.Invoke();

            for (var i = 0; i < tabs.Length; ++i) {
                ShowTab(tabs[i], i == index);
            }

            // Order children so that our active tabs are at the top.
            if (updateChildOrder) {
                int effectiveIndex = index;
                if (index < 0 || index >= tabs.Length)
                    effectiveIndex = 0;

                for (int i = 0; i < tabs.Length; ++i) {
                    // closer to front (towards index 0) is higher priority
                    int priority = 0;
                    if (i > effectiveIndex) {
                        priority = i - effectiveIndex;
                    } else if (i < effectiveIndex) {
                        // Ranks the tabs after the selected one first, then wraps around. With 4
                        // tabs and index 1, priorities are tab1 0, tab2 1, tab3 2, tab0 3. Their
                        // sibling indices become 3, 2, 1, 0.
                        priority = tabs.Length - effectiveIndex + (effectiveIndex - i) - 1;
                    }


                    // Sibling indices 0 to Length-1 assume the buttons share a parent.
                    tabs[i].tabButton.transform.SetSiblingIndex(tabs.Length - 1 - priority);
                }
            }
        }

        public void SelectTab(int p) {
            ShowTab(p);
        }

        public void OnEnable() {
            // Re-applies the stored index on every enable; index starts at 0.
            ShowTab(index);
        }

        public bool wrap = true;

        /// <summary>
        /// Skips tabs whose button is inactive. Stops without change if it comes back to the
        /// current tab or, without wrap, reaches an edge.
        /// </summary>
        void Advance(int direction) {
            int count = tabs.Length;
            if (count <= 0) return;

            if (index < 0 || index >= count)
                index = 0;

            int newIndex = index;
            while (true) {
                newIndex += direction;
                if (!wrap) {
                    if (newIndex < 0 || newIndex >= count)
                        return;
                }

                // Wraps negatives, e.g. count 4, index 0, direction -1 gives -1, then 3.
                newIndex = (newIndex + count) % count;

                if (newIndex == index)
                    return;
                if (tabs[newIndex].tabButton.IsActive())
                    break;
            }

            SelectTab(newIndex);
        }

        public void SelectNext() {
            Advance(1);
        }

        public void SelectPrev() {
            Advance(-1);
        }

        private int index;

        // By default we won't move our children around, but you may want to if
        // you're doing translation based on parental ordering.
        public bool updateChildOrder;

        // If enabled, we'll rebind listeners on the buttons in 'tabs'.
        // Needed if you alter the button objects.
        public bool linkEvents;

        public UnityEvent tabChanged;

        public Sprite selectedSprite;
        public Sprite normalSprite;
        public TabConfig[] tabs;
    }
}
