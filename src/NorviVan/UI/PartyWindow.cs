/*
 * Drives the party screen: it fills a selectable list with the session's team members, and each
 * selection change pushes that character into the unit and ability tabs and updates the new-stuff
 * markers. OnEnable picks either a preselected character or the first entry, and OpenCharacter
 * sets that preselection before opening the menu. Update polls controller buttons to cycle tabs
 * and dims unselected list entries every frame. Tab changes toggle the unit list panel, and an
 * InputEnabled menu event re-reads the list selection.
 */
using System;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

namespace NorviVan.UI
{
    public class PartyWindow : MonoBehaviour, IMenuEventHandler
    {
        public DataItemContainer unitList;
        public GameObject unitListPanel;
        public PartyWindowUnitTab unitTab;
        public PartyWindowAbilityTab abilityTab;
        public PlayerCharacter preselectChar;
        public TabManager tabs;
        public GameObject unitNewStuffMarker;
        public GameObject skillsNewStuffMarker;
        public GameObject rolesNewStuffMarker;
        public ConfirmWindow confirmWindow;

        /// <summary>
        /// Rewired player 0, fetched in OnEnable; Update skips input polling while it is null or
        /// not playing.
        /// </summary>
        Player player;

        /// <summary>
        /// Default is a sentinel for OpenCharacter meaning keep the current tab; the other values
        /// are cast to the index passed to SelectTab, so their order must match the TabManager
        /// tabs.
        /// </summary>
        public enum Tab
        {
            Character,
            Skills,
            Roles,
            Default
        }

        public void Awake()
        {
            tabs.tabChanged.AddListener(OnTabChanged);
        }

        /// <summary>
        /// A null selection leaves the tabs and markers showing the previous character.
        /// </summary>
        public void RefreshFromCharacter(PlayerCharacter selection)
        {
            if (selection == null)
            {
                return;
            }

            unitTab.SetCharacter(selection);
            abilityTab.SetCharacter(selection);

            unitNewStuffMarker.SetActive(selection.HasUnspentInspiration());
            skillsNewStuffMarker.SetActive(selection.HasSkillNews());
        }

        public void OnSelectedCharacterChanged()
        {
            var selection = (PlayerCharacter) unitList.SelectedData;
            RefreshFromCharacter(selection);
        }

        public void UpdateRoleMarker()
        {
            GameSession session = Profile.GetSession();
            int activeCount = session.ActivePartyMemberCount();
            // Lit only when fewer than four members are active and someone on the team is
            // inactive; e.g. 3 active of 5 lights it, 4 active of 6 does not.
            bool newUnits = activeCount < 4 && session.teamMembers.Count > activeCount;
            rolesNewStuffMarker.SetActive(newUnits);
        }

        public void OnEnable()
        {
            GameSession session = Profile.GetSession();
            unitList.SetData(session.teamMembers);
            tabs.SelectTab(0);

            // preselectChar is used once and then cleared, so a later enable falls back to the
            // first entry.
            if (preselectChar != null)
            {
                unitList.SelectIndex(session.teamMembers.IndexOf(preselectChar));
                RefreshFromCharacter(preselectChar);
                preselectChar = null;
            }
            else
            {
                unitList.SelectIndex(0);
                OnSelectedCharacterChanged();
            }

            UpdateRoleMarker();
        
            player = ReInput.players.GetPlayer(0);
        }

        public void OnTabChanged()
        {
            // Indices 0 and 1 are Character and Skills per the Tab enum, so the unit list shows
            // only on those tabs.
            bool showUnitList = tabs.Index <= 1;
            unitListPanel.SetActive(showUnitList);
        }

        public void Update()
        {
            if (player != null && player.isPlaying)
            {
                // Buttons 14 and 15 step the tab forward and back; 14 wins if both go down in the
                // same frame.
                if (player.GetButtonDown(14))
                {
                    tabs.SelectNext();
                }
                else if (player.GetButtonDown(15))
                {
                    tabs.SelectPrev();
                }
            }

            var selection = unitList.SelectedData;

            // Runs every frame; each entry's shade is on unless its data is the current selection.
            foreach (Transform entry in unitList.transform)
            {
                PartyWindowCharacterSelectionButton sc = entry.GetComponent<PartyWindowCharacterSelectionButton>();
                sc.shade.enabled = sc.Data != selection;
            }
        }

        public void OpenCharacter(PlayerCharacter character, Tab tab = Tab.Default)
        {
            SimpleMenu menu = GetComponent<SimpleMenu>();
            // preselect units if open animation has not run yet (hax)
            if (!menu.Openeed)
            {
                preselectChar = character;
                menu.Open();
            }

            // The tab is chosen after any Open call, so an explicit tab overrides OnEnable's tab 0
            // reset if that has already run.
            if (tab != Tab.Default)
            {
                tabs.SelectTab((int)tab);
            }
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            // Once input is enabled, the tabs are refreshed from whatever the list currently has
            // selected.
            if (ev.type == MenuEvent.Type.InputEnabled)
            {
                OnSelectedCharacterChanged();
            }
        }
    }
}
