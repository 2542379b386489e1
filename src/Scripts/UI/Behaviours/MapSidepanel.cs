/*
 * Keeps the map side panel's party portraits and day clock current. Portraits are rebuilt every
 * frame and on world-map event displays, and the clock hand turns with the day's progress.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class MapSidepanel : MonoBehaviour
    {
        public CanvasGroup canvasGroup;
        public PortraitWithHealth tempPortrait;

        public DataItemContainer unitPortraits;

        private List<PlayerCharacter> sidebarChars = new List<PlayerCharacter>();
        public RectTransform clockRoot;
        public float clockOffset;


        /// <summary>
        /// After sorting and filtering, only Party members remain, ordered by rolePosition.
        /// </summary>
        void RefreshPortraits()
        {
            GameSession session = Profile.GetSession();
            sidebarChars.Clear();
            sidebarChars.AddRange(session.teamMembers);
            sidebarChars.Sort(delegate (PlayerCharacter a, PlayerCharacter b)
            {
                return a.teamRole == b.teamRole ? a.rolePosition.CompareTo(b.rolePosition) : a.teamRole == PlayerCharacter.TeamRole.Party ? -1 : 0;
            });
            sidebarChars.RemoveAll((x) => x.teamRole != PlayerCharacter.TeamRole.Party);
            unitPortraits.SetData(sidebarChars, 4);
        }

        public void SetClockPosition(float dayProgress)
        {
            // A full day is one full turn, clockwise from clockOffset; with an offset of 90 and
            // progress 0.25, z becomes 0.
            clockRoot.transform.localEulerAngles = new Vector3(0f, 0f, clockOffset - dayProgress * 360f);
        }
        // Start is called before the first frame update
        void Start()
        {
            ObserverEngineScene.Events.AddListener<WorldMapEventDisplayHandler>(delegate
            {
                RefreshPortraits();
            });
        }


        public void PauseButton()
        {
            SceneSingleton<MapUI>.instance.pauseMenu.Pause();
        }

        // Update is called once per frame
        void Update()
        {
            RefreshPortraits();
            
        }
    }
}
