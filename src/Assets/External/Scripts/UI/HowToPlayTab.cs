/*
 * Drives the how-to-play tab. HelpWindow steps between tabs with two Rewired buttons of the first
 * player, and HowToPlayTab lists help groups with their entries and shows the selected one.
 * RefreshItems builds the full flat list from the help data and the save slot's tutorial state.
 * RefreshVisuals filters that list by each group's expanded flag and pushes the result to the list
 * container, and GroupClicked toggles a group and filters again. EntrySelectionChanged swaps the
 * detail panel to match the container's selection.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using TMPro;

namespace NorviVan.UI
{
    public class HelpWindow : MonoBehaviour
    {
        public TabManager tabs;
        Player player;

        public void OnEnable()
        {
            player = ReInput.players.GetPlayer(0);
        }
        void Update()
        {
            if (player != null && player.isPlaying) {
                // The else-if means only one tab step happens per frame, even if both buttons are
                // pressed.
                if (player.GetButtonDown(14)) {
                    tabs.SelectNext();
                } else if (player.GetButtonDown(15)) {
                    tabs.SelectPrev();
                }
            }
        }
    }
    public class HowToPlayTab : MonoBehaviour
    {
        public DataItemContainer itemList;
        public HelpData helpData;

        public TMP_Text header;
        public TMP_Text simpleText;
        public RectTransform contentContainer;

        RectTransform contentInstance;

        /// <summary>
        /// A row is a group when group is set and an entry when entry is set. Entries point back to
        /// their group row through groupEntry and carry their saved state.
        /// </summary>
        public class HelpEntryData
        {
            public HelpGroup group;
            public HelpEntry entry;
            public HelpEntryData groupEntry;
            public bool expanded;
            public OnboardingSystem.State.EntryState state;
        }

        public void OnEnable()
        {
            RefreshItems();
        }

        public void EntrySelectionChanged()
        {
            var selectedData = itemList.SelectedData;
            // Any previous prefab instance is destroyed and the plain text hidden before deciding
            // what the new selection shows. A prefab takes precedence over the short message, and
            // group rows show only a header.
            if (contentInstance != null) {
                Destroy(contentInstance.gameObject);
                contentInstance = null;
            }
            simpleText.gameObject.SetActive(false);
            if (selectedData == null) {
                header.text = "";
                return;
            }
            var entryData = (HelpEntryData)selectedData;
            if (entryData.group != null) {
                header.text = entryData.group.name.GetLocalizedString();
            } else if (entryData.entry != null) {
                var entry = entryData.entry;
                header.text = entry.name.GetLocalizedString();
                if (entry.prefab != null) {
                    contentInstance = Instantiate(entry.prefab, contentContainer);
                } else if (entry.shortMessage != null && !entry.shortMessage.IsEmpty) {
                    simpleText.text = entry.shortMessage.GetLocalizedString();
                    simpleText.gameObject.SetActive(true);
                }
            }
        }
        List<HelpEntryData> allEntries;

        void RefreshItems()
        {
            allEntries = new List<HelpEntryData>();
            // Default all groups as expanded when creating them
            var state = Profile.GetSaveSlot().tutorialState;
            foreach (var group in helpData.groups) {
                var groupEntryData = new HelpEntryData { group = group, expanded=true};
                allEntries.Add(groupEntryData);
                foreach (var entry in group.entries) {
                    var mentioned = state.GetHelpEntry(entry.ID);
                    // Unlockable entries appear only once the tutorial state marks them unlocked;
                    // all others always appear. Each entry follows its own group row, which is the
                    // order RefreshVisuals relies on.
                    if (!entry.unlockable || mentioned.unlocked) {
                        allEntries.Add(new HelpEntryData { entry = entry, groupEntry=groupEntryData, state = mentioned} );
                    }
                }
            }
            itemList.SetData(allEntries);
            RefreshVisuals();
        }

        void RefreshVisuals()
        {
            var result = new List<HelpEntryData>();

            bool groupExpanded = true;
            // Each group row sets the flag for the entries after it, for example [A expanded, a1,
            // B folded, b1] becomes [A, a1, B].
            foreach (var pair in allEntries) {
                if (pair.entry == null) {
                    // Group entry
                    groupExpanded = pair.expanded;
                    result.Add(pair);
                } else if (groupExpanded) {
                    result.Add(pair);
                }
            }

            itemList.SetData(result);
        }

        // Toggle expansion state of a group entry
        public void GroupClicked(HelpEntryData groupEntry)
        {
            groupEntry.expanded = !groupEntry.expanded;
            // Selecting the group's row here means that folding from a child entry moves the
            // cursor onto its group.
            foreach (Transform child in itemList.transform) {
                var data = child.GetComponent<IDataItemDisplay>()?.GetData();
                if (data == groupEntry) {
                    EventSystem.current.SetSelectedGameObject(child.gameObject);
                }
            }
            RefreshVisuals();
        }
    }
}
