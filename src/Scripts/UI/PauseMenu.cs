/*
 * Pause screen logic layered on the SimpleMenu of the same object. Opening the menu saves the
 * current time scale and sets it to zero; closing restores the saved value, so gameplay is frozen
 * while the menu is open. While menu input is enabled and player 0 is playing, pressing the party
 * window action closes the menu. Exit blocks menu input, runs a save and switches to the main menu
 * from the save callback.
 */
using NorviVan.UI;
using DG.Tweening;
using Rewired;
using UnityEngine;
using Actions = NorviVan.RewiredConsts.Action;

namespace NorviVan.UI
{
    public class PauseMenu : MonoBehaviour, IMenuEventHandler
    {
        public SimpleMenu OptionsMenu, helpMenu;

        public bool combatScreen = false;

        /// <summary>
        /// Fetched with GetComponent on every access, not cached.
        /// </summary>
        SimpleMenu menu => GetComponent<SimpleMenu>();

        Player player;
        float oldSpeed;

        void Awake()
        {
        }

        public void Pause()
        {
            menu.Open();
        }

        public void UnPause()
        {
            menu.Close();
        }

        void OnEnable()
        {
            player = ReInput.players.GetPlayer(0);
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            switch (ev.type)
            {
                case MenuEvent.Type.Opened:
                    // Stored so that whatever speed was in effect before pausing comes back on
                    // close.
                    oldSpeed = Time.timeScale;
                    Time.timeScale = 0;
                    break;
                case MenuEvent.Type.Closed:
                    Time.timeScale = oldSpeed;
                    break;
            }
        }

        void Update()
        {
            // Do not use when input is unavailable
            if (!menu.InputEnabled || !player.isPlaying)
            {
                return;
            }

            if (player.GetButtonDown((int)Actions.PartyWindow))
            {
                menu.Close();
                return;
            }
        }

        public void OpenOptions()
        {
            OptionsMenu.Open();
        }

        public void OpenHelp()
        {
            helpMenu.Open();
        }

        public void Exit()
        {
            if (combatScreen)
            {
                Debug.Log("TODO: warn user about loosing part of battle progress");
                menu.InputDisable(false);
                // The scene switch happens whatever save result is passed to the callback.
                SingletonTemplate<SaveProcessor>.instance.RunSave(true, (bool good) =>
                {
                    SingletonTemplate<SceneSwitcher>.instance.SwitchMainMenu();
                });
            }
            else
            {
                menu.InputDisable(false);
                SingletonTemplate<SaveProcessor>.instance.RunSave(true, (bool good) =>
                {
                    SingletonTemplate<SceneSwitcher>.instance.SwitchMainMenu();
                });
            }
        }


    }
}
