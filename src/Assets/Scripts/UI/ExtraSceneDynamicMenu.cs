/*
 * Loads SCENE additively once its menu has finished opening. Its menu's close handlers are held
 * back until the loaded content broadcasts BackgroundFirstHalfEnded.
 */
using NorviVan.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NorviVan
{
#pragma warning disable CS0618
    public class ExtraSceneDynamicMenu : MonoBehaviour, IMenuEventHandler
    {
        public string SCENE = "EndingScene";
        
        public class BackgroundFirstHalfEnded
        {
            
        }

        private void OnEnable()
        {
            ObserverEngineScene.Events.AddListener<BackgroundFirstHalfEnded>(OnBackgroundFirstHalfEnded);
        }

        private void OnDisable()
        {
            ObserverEngineScene.EventsDontCreate?.RemoveListener<BackgroundFirstHalfEnded>(OnBackgroundFirstHalfEnded);
        }

        private void OnBackgroundFirstHalfEnded(object sender, BackgroundFirstHalfEnded e)
        {
            GetComponent<SimpleMenu>().OnClose.Invoke();
            // Clearing the listeners after invoking them ensures the close handlers run only once,
            // even if the event is broadcast again.
            GetComponent<SimpleMenu>().OnClose.RemoveAllListeners();
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            if (ev.type == MenuEvent.Type.OpenFinished)
            {
                SceneManager.LoadScene(SCENE, LoadSceneMode.Additive);
            }
        }
    }
#pragma warning restore CS0618
}
