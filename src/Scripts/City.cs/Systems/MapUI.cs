/*
 * Runs the map scene's UI. On Start, a freshly started session plays an intro: a text naming the
 * first one or two team members fades in, music starts, and then the story fader fades out and
 * leaves input focus. Any other entry just shows the scene-switch fader. Each frame, Update opens
 * the pause menu when the map's own menu is on top of input focus; only while inputEnabled is set
 * does it restore a selection and handle the journal and party-window actions. Menu events set
 * inputEnabled, and OnCancel lets the map renderer handle cancel before any pause check.
 */
using NorviVan.UI;
using NorviVan.Data;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

using static NorviVan.Data.Const;
using UnityS = UnityEngine.SerializeField;

namespace NorviVan {
	public class MapUI : SceneSingleton<MapUI>, IMenuEventHandler, ICancelHandler {
		public MapSidepanel mapSidepanel;
		public CanvasGroup mapArea;
		public MapRenderer mapRenderer;
		MapCameraFraming cameraFraming;
		public PartyWindow partyWindow;
		public CharacterChoice characterChoiceWindow;
		public PauseMenu pauseMenu;
		public SimpleMenu journal;
		public SimpleMenu gameOverScreen;
		public MemorabiliaWindow memorabiliaWindow;
		public AbilityUpgradeWindow abilityUpgradeWindow;
		public ArtifactChoiceMenu artifactChoiceWindow;
		public JournalScroller journalScroller;
		public RectTransform popupArea;
		public RectTransform popupAreaBottom;
		public SafehouseDisplay safehouseDisplay;
		public MemorabiliaListWindow memorabiliaListWindow;
		public GameObject sceneSwitchFader;
		public MultiUseFader storyFader;
		public TextMeshProUGUI introText;
		[UnityS] public LocalizedString introMessage;
		[UnityS] public LocalizedString introMessageSingleCharacter;
		[UnityS] public LocalizedString outroMessage;
		public AudioClip windIntro;

		Rewired.Player player;

		public bool inputEnabled;
		public AudioClip mapMusic;
		public AudioClip alternativeMapMusic;
		/// <summary>
		/// Cancel opens the pause menu only while this counter is zero or negative, so any positive
		/// count suppresses cancel-triggered pausing.
		/// </summary>
		[System.NonSerialized] public int blockCancelPause;

		/// <summary>
		/// Scratch list handed to SelectFirstInteractableChild whenever Update has to restore a
		/// selection.
		/// </summary>
		List<Selectable> selectableCandidates = new List<Selectable>();
		#region System Integration Code

		void Start() {
			MusicHandler.currentHandler?.Connect( Profile.GetSettings() );

			cameraFraming = mapRenderer.GetComponent<MapCameraFraming>();

			// justStarted is cleared at once, so the intro plays only on the first Start of a new
			// session; later loads take the else branch.
			if (Profile.GetSession().justStarted) {
				GameSession session = Profile.GetSession();
				session.justStarted = false;

				sceneSwitchFader.SetActive(false);
				// Takes the global Fader to zero almost instantly (0.01 s) and clears the
				// switching flag, because the story fader carries the intro.
				Fader.instance.Fade(1f, 0f, 0.01f, false, false, null);
				SceneSwitcher.instance.switching = false;

				storyFader.gameObject.SetActive(true);
				// The story fader holds input focus until the fade-out callback at the end of the
				// sequence removes it.
				InputFocusManager.currentManager.Push(storyFader, true);

				// The text starts fully transparent, and the sequence's DOFade brings it to opaque
				// over 2 s.
				introText.color = Util.MakeTransparent(Color.white);

				// A team of one uses the single-character message; a team of two or more fills the
				// two-name message from the first two members only; an empty team shows "...".
				if (session.teamMembers.Count > 0) {
					CombatUnitConfig config = GameData.instance.combatData.units.ItemById(session.teamMembers[0].name);
					if (session.teamMembers.Count == 1) {
						introText.text = introMessageSingleCharacter.GetLocalizedString(config.NameWithFallback);
					} else {
						CombatUnitConfig config2 = GameData.instance.combatData.units.ItemById(session.teamMembers[1].name);
						introText.text = introMessage.GetLocalizedString(config.NameWithFallback, config2.NameWithFallback);
					}
				} else {
					introText.text = "...";
				}

				// Timeline: music starts at 0.5 s, the text is opaque by 2.5 s, and the story
				// fader begins fading at 3.5 s and finishes at 5.0 s.
				DOTween.Sequence()
					.AppendInterval(0.5f)
					.AppendCallback(() => {
						StartMusicOnWake();
					})
					.Append(
						introText.DOFade(1f, 2f)
					).AppendInterval(1f)
					.AppendCallback(() => {
						storyFader.Fade(1f, 0f, 1.5f, true, () => {
							InputFocusManager.currentManager.Remove(storyFader);
						});
					});
			} else {
				sceneSwitchFader.SetActive(true);
			}
		}

		protected override void Awake() {
			base.Awake();
			// Raises a paused or slowed timeScale (for example 0) to 1 and leaves any faster value
			// as it is.
			Time.timeScale = Mathf.Max(1f, Time.timeScale);
		}

		public void StartMusicOnWake() {
			MusicHandler.currentHandler.Connect( Profile.GetSettings() );
			
			var mapData = mapRenderer.GetCurrentMapData();

			// A soundtrack is chosen only when no group is set yet, so an existing group keeps
			// playing untouched.
			if (MusicHolder.instance.CurrentMusicGroup == null) {
				if (mapData.baseMapData.soundtrack != null) {
					MusicHolder.instance.SetSoundtrackGroup(mapData.baseMapData.soundtrack);
				} else {
					MusicHolder.instance.SetSoundtrackGroup("map");
				}

				// After combat, the track jumps to a random point between 20% and 60% of its
				// length, so a 200 s clip resumes somewhere between 40 s and 120 s.
				if (SceneSwitcher.instance.LastScene == SceneSwitcher.COMBAT_SCENE) {
					// random track, start from some part in the middle
					MusicHolder.instance.PlayRandomSoundtrack(-1, 5f);
					AudioSource source = MusicHandler.currentHandler.musicSource;
					if (source.clip != null) {
						float newTime = Random.Range(0.2f, 0.6f) * source.clip.length;
						source.time = newTime;
					}
				} else {
					MusicHolder.instance.PlayRandomSoundtrack(); // start at the beginning
				}
			}
		}

		void OnEnable() {
			player = Rewired.ReInput.players.GetPlayer(0);
		}

		public string GetId() {
			return "MapUI";
		}

		private void Update() {
			// No input is read while the Rewired player is not playing.
			if (!player.isPlaying) return;
			// When another focus group is on top, these pause presses are ignored here.
			if (InputFocusManager.currentManager.CurrentGroupOnTop(GetComponent<SimpleMenu>())) {
				// Pause fires on the Pause press, a cancel double-press or a cancel held for 3 s;
				// the return skips map input for that frame.
				if (player.GetButtonDown(RewiredConsts.Action.Pause) || player.GetButtonDoublePressDown(RewiredConsts.Action.UICancel) || player.GetButtonTimedPressDown(RewiredConsts.Action.UICancel, 3f)) {
					pauseMenu.Pause();
					return;
				}
			}

			// if we have no input then there is no need to go any further and also act on input
			if (!inputEnabled) return;

			// When the current selection does not count as a good target under this transform, the
			// first interactable child is selected instead.
			if (!SimpleMenu.GoodSelectionTarget(EventSystem.current.currentSelectedGameObject, transform)) {
				SimpleMenu.SelectFirstInteractableChild(gameObject, transform, selectableCandidates);
			}

			HandleMapInput();
		}

		public void MaybePauseOnCancel() {
			// Reacts only on the frame cancel goes down.
			if (blockCancelPause <= 0 && player.GetButtonDown(RewiredConsts.Action.UICancel)) {
				pauseMenu.Pause();
			}
		}

		private void HandleMapInput() {
			// The journal reacts to the press edge, but the party window is requested on every
			// frame its button is held; a journal press in the same frame takes precedence.
			if (player.GetButtonDown(RewiredConsts.Action.Journal)) {
				OpenJournal();
			} else if (player.GetButton(RewiredConsts.Action.PartyWindow)) {
				OpenPartyWindow();
			}

			SceneSingleton<ExtraNavigationSystem>.instance.CheckExtraNav(EXTRA_NAV_JOURNAL, EXTRA_NAV_SETTINGS);
		}

		public void OpenJournal() {
			// Both openers do nothing while the map renderer is walking; the journal action opens
			// the memorabilia list window's menu.
			if (mapRenderer.walking) return;

			memorabiliaListWindow.GetComponent<SimpleMenu>().Open();
		}

		public void OpenPartyWindow() {
			if (mapRenderer.walking) return;

			partyWindow.GetComponent<SimpleMenu>().Open();
		}

		public void OnCancel(BaseEventData eventData) {
			// The renderer is asked only while input is enabled; if it returns true the pause
			// check is skipped, otherwise MaybePauseOnCancel still applies its own conditions.
			if (inputEnabled && mapRenderer.HandleCancel()) {
				// if map renderer has handled cancel then the pause menu shouldn't open
				return;
			}

			MaybePauseOnCancel();
		}

		public void OnMenuEvent(MenuEvent ev) {
			// Event types other than these two are ignored.
			switch (ev.type) {
				case MenuEvent.Type.InputEnabled:
					ToggleInputEnabled(true);
					break;
				case MenuEvent.Type.InputDisabled:
					ToggleInputEnabled(false);
					break;
			}
		}

		private void ToggleInputEnabled(bool enabled) {
			// One flag switches every map control together, and disabling also hides any open
			// tooltip hint.
			inputEnabled = enabled;

			mapSidepanel.canvasGroup.interactable = enabled;
			mapArea.interactable = enabled;
			mapRenderer.enabled = enabled;
			mapRenderer.GetComponent<GraphicRaycaster>().enabled = enabled;
			safehouseDisplay.GetComponent<CanvasGroup>().interactable = enabled;

			if (!enabled) {
				TooltipEngine.current.HideHint();
			}
		}
		#endregion

		/// <summary>
		/// Gives the side panel's width in world units by transforming its local rect size through
		/// the panel's transform and taking x.
		/// </summary>
		public float SidePanelWidth() {
			Canvas root = GetComponent<Canvas>();
			Vector2 sizeDelta = ((RectTransform)mapSidepanel.transform).rect.size;
			return mapSidepanel.transform.TransformVector(sizeDelta).x;
		}

		#region Travel

		/// <summary>
		/// Only hides the map renderer; the safehouse display's active state is not changed here,
		/// whereas SwitchToMap both shows the renderer and hides the safehouse.
		/// </summary>
		public void SwitchToSafeHouse() {
			mapRenderer.gameObject.SetActive(false);
		}

		public void SwitchToMap() {
			mapRenderer.gameObject.SetActive(true);
			safehouseDisplay.gameObject.SetActive(false);
		}
		#endregion
	}
}
