/*
 * Plays the outro timeline when its menu entry is selected and fades the music out over 0.5
 * seconds. When the director stops, the handler unhooks itself and fires, then clears, the close
 * listeners of the attached SimpleMenu.
 */
using NorviVan.UI;
using UnityEngine;
using UnityEngine.Playables;

namespace NorviVan
{
    public class OutroCutscene : MonoBehaviour, IMenuEventHandler
    {
        public PlayableDirector playable;

        public void OnMenuEvent(MenuEvent ev)
        {
            if(ev.type == MenuEvent.Type.Select)
            {
                playable.Play();
                playable.stopped += OnFinishPlayable;
                MusicHandler.currentHandler.FadeOutMusic(0.5f);
            }
        }


        private void OnFinishPlayable(PlayableDirector director)
        {
            playable.stopped -= OnFinishPlayable;
            GetComponent<SimpleMenu>().OnClose.Invoke();
            // Listeners are removed only after Invoke, so each one receives this single close
            // call.
            GetComponent<SimpleMenu>().OnClose.RemoveAllListeners();
        }

        
    }
}
