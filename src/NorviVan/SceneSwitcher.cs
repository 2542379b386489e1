/*
 * Persistent scene switcher that records the current and previous scene names, fades out the music
 * and loads the target scene asynchronously. With fading, the loaded scene is held back from
 * activating until the fade to black completes. SwitchMainMenu stops autosave and the profile
 * session before switching.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.Events;

namespace NorviVan
{
	public class SceneSwitcher : PersistentSingleton<SceneSwitcher>
	{
		public static string COMBAT_SCENE = "CombatScene";
		public static string MAP_SCENE = "MapScene";
		public static string MAIN_MENU = "MainMenu";
		public static string PERSISTENT = "PersistentExtra";

		string currentScene = "";		
		string lastScene = "";

		public bool switching = false;

		public string LastScene => lastScene;

		public void TriggerCleanup()
		{

		}

		public AsyncOperation SwitchScene(string name, bool fade = true, bool quickFade = false)
		{
			switching = true;

			TriggerCleanup();

			MusicHandler.currentHandler.FadeOutMusic(0.5f);

			lastScene = currentScene;
			currentScene = name;

			if (fade)
			{
				var async = SceneManager.LoadSceneAsync(name);
				// Loading runs during the fade, but the returned operation cannot finish until the
				// fade callback releases activation, so a caller waiting on it also waits for the
				// fade.
				async.allowSceneActivation = false;

				Fader.instance.targetFader.SetColor(Color.black);

				Fader.instance.Fade(0, 1, quickFade ? 0.2f : 1, true, true, () =>
				{
					async.allowSceneActivation = true;
				});

				return async;
			}
			else
				return SceneManager.LoadSceneAsync(name);			
		}

		public void SwitchMainMenu(bool fade = true)
		{
			SaveProcessor.instance.StopAutosave();
			Profile.GetData().StopSession();
			SwitchScene(MAIN_MENU, fade);
		}

		private void OnApplicationPause(bool pauseStatus)
		{
		}

		protected override void OnApplicationQuitting()
		{
			Debug.Log("OnApplicationQuit");
			TriggerCleanup();
		}
	}
}
