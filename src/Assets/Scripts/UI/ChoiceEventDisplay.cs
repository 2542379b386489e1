/*
 * Fills and opens an event window with header and body text, an optional illustration and one
 * button per choice. Show takes the choices from the map event, picks the illustration, sets the
 * text and window width, rebuilds the buttons from the pool and opens the SimpleMenu. A press
 * returns to ChoiceDone, which applies the choice's story flags and journal entry. It then closes
 * the window unless autoClose is off and passes the choice to the handler given to Show, or null
 * in info mode.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;

namespace NorviVan {

	public class ChoiceEventDisplay : MonoBehaviour {
		public TextMeshProUGUI header;
		public TextMeshProUGUI body;
		public RectTransform choiceButtonContainer;
		public GameObject choiceButtonPrefab;
		public GameObject choiceButtonPrefabFancy;


		/// <summary>
		/// Multiplies baseW when the body has at least longTextCharacterAmount characters;
		/// otherwise widthLittleCharRatio applies.
		/// </summary>
		public float widthManyCharRatio = 1.1f;
		public float widthLittleCharRatio = 0.8f;
		public RectTransform windowRect;
		/// <summary>
		/// A negative value means the width has not been captured yet. The first Show stores the
		/// window's current width here.
		/// </summary>
		public float baseW = -1;
		public int longTextCharacterAmount = 1000;

		private MapEventData selectedEvent;

		public delegate void ChoiceHandler(MapEventBranch choice);
		private ChoiceHandler currentHandler;

		//frame/etc is attached to size of name text
		public Vector2 maxIlustrationSize;
		public Vector2 ilustrationFrameSize;
		public RectTransform backgroundContainer;
		//images
		public GameObject illustrationSection;
		public Image ilustrationImage;
		private EventBackground activeBackground;

		/// <summary>
		/// Buttons carry their index into this array, and ChoiceDone resolves the index back to a
		/// branch.
		/// </summary>
		private MapEventBranch[] activeChoices;
		public GameObject textContainer;

		/// <summary>
		/// Reset to 0 by SetBackground and subtracted from the maximum illustration height.
		/// </summary>
		private float choiceSpace;

		private bool infoMode;

		private bool autoClose = true;

		/// <summary>
		/// Adds the frame on both sides. For example, content of 400x300 with a frame of 20x10
		/// gives a preferred size of 440x320.
		/// </summary>
		private void UpdateIllustrationFrame(Vector2 contentSize) {
			LayoutElement layout = backgroundContainer.GetComponent<LayoutElement>();

			Vector2 totalSize = contentSize + (this.ilustrationFrameSize * 2);
			layout.preferredWidth = totalSize.x;
			layout.preferredHeight = totalSize.y;
		}
		/// <summary>
		/// For example, a max of 800x600 and a frame of 50x50 leave 700x500 for content. A
		/// preferred 1400x500 gives an overRatio of (0.5, 1.0). Since x is smaller, the size
		/// becomes 700x250 and keeps the aspect ratio.
		/// </summary>
		private void UpdateIlustrationSizes(Vector2 preferedSize, RectTransform content=null) {
			
			Vector2 maxContentSize = this.maxIlustrationSize - (2 * this.ilustrationFrameSize); //remove frame sizes
			//decrease content size if choice count is large
			maxContentSize.y -= this.choiceSpace;

			Vector2 actualContentSize = Vector2.one;
			if (preferedSize.x <= maxContentSize.x && preferedSize.y <= maxContentSize.y) {
				actualContentSize = preferedSize;
			} else {
				// Divides component-wise. Each component says how far the preferred size must
				// shrink on that axis.
				Vector2 overRatio = maxContentSize / preferedSize; //cant use `preferedSize / maxContentSize` because its a struct and does stupid
				if (overRatio.x < overRatio.y) {
					actualContentSize = new Vector2(maxContentSize.x, preferedSize.y * overRatio.x);
				} else { 
					actualContentSize = new Vector2(preferedSize.x * overRatio.y, maxContentSize.y);
				}
			}

			this.UpdateIllustrationFrame(actualContentSize);
			
			//if content is of unit size, make it cover whole backgroudn element by letting it stretch to parent
			if (content != null) {
				// With anchors spanning 0 to 1, a zero sizeDelta makes the instance fill the
				// resized background container.
				content.sizeDelta = Vector2.zero;
			}
		}

		private void ClearOldIlustration() {
			if (this.activeBackground != null) {
				// The instantiated prefab is destroyed, not pooled, so each background change
				// creates a new one.
				UnityEngine.Object.Destroy(this.activeBackground.gameObject);
				this.activeBackground = null;
			}
			this.ilustrationImage.sprite = null;
			this.ilustrationImage.enabled = false;
		}

		public void HideIlustrationSection() {
			this.ClearOldIlustration();
			this.illustrationSection.gameObject.SetActive(false);
		}
		public void SetBackgroundImage(Sprite sprite) {
			this.ClearOldIlustration();

			this.illustrationSection.SetActive(true);
			this.ilustrationImage.sprite = sprite;
			this.ilustrationImage.enabled = true;

			// The sprite's native pixel size serves as the preferred content size.
			this.UpdateIlustrationSizes(sprite.rect.size);
		}

		public void SetBackgroundFromPrefab(GameObject prefab) {
			this.ClearOldIlustration();

			// Instantiated under backgroundContainer in local space, and then stretched to fill
			// it.
			var instance = Instantiate(prefab, this.backgroundContainer, false);
			RectTransform prefabTransform = prefab.transform as RectTransform;
			// Only prefabs with a RectTransform get resized. For any other prefab, the frame keeps
			// its previous size.
			if (prefabTransform != null) {
				var instanceTransform = instance.transform as RectTransform;
				instanceTransform.anchorMin = Vector2.zero;
				instanceTransform.anchorMax = Vector2.one;
				instanceTransform.anchoredPosition = Vector2.zero;

				this.UpdateIlustrationSizes(prefabTransform.sizeDelta, instanceTransform);
			}
			this.activeBackground = instance.GetComponent<EventBackground>();
		}

		/// <summary>
		/// Tries the event sprite folder first, then the name as given, then the background prefab
		/// folder. Each earlier match wins.
		/// </summary>
		public void SetBackground(string name, ResourceManager resources, int choiceCount = 1) {
			RectTransform choicePrefabTransform = this.choiceButtonPrefab.transform as RectTransform;
			float prefabHeight = choicePrefabTransform.sizeDelta.y;

			this.choiceSpace = 0;
			
			//try as sprite
			var sprite = resources.GetSprite("Assets/Sprites/MapEvents/" + name);
			if (sprite == null) sprite = resources.GetSprite(name);
			if (sprite != null) {
				this.SetBackgroundImage(sprite);
				return;
			}

			//try as prefab
			var prefab = resources.GetPrefabt<EventBackground>("Assets/Prefabs/Event/Backgrounds/" + name);
			if (prefab != null) {
				this.SetBackgroundFromPrefab(prefab.gameObject);
				return;
			}

			// When nothing matches, the illustration is cleared, but the section Show activated
			// stays active.
			Debug.LogWarning("Failed to load background '"+name+"'");
			this.ClearOldIlustration();
		}

		public void Show(string shortDescOverride, string longDescOverride, MapEventData mapEvent, ResourceManager resources, bool isInfoMode, ChoiceHandler handleChoice = null, Sprite image = null, bool autoClose=true) {
			if (this.baseW < 0) {
				this.baseW = this.windowRect.sizeDelta.x;
			}
			this.infoMode = isInfoMode;
			this.autoClose = autoClose;

			int choiceCount = 1;
			// When mapEvent is null, activeChoices is null and choiceCount stays 1.
			this.activeChoices = mapEvent?.PrepareChoices(Profile.GetSession());
			if (this.activeChoices != null) choiceCount = this.activeChoices.Length;
			if (mapEvent != null && !String.IsNullOrEmpty(mapEvent.background)) {
				this.illustrationSection.gameObject.SetActive(true);
				this.SetBackground(mapEvent.background, resources, choiceCount);
			} else if (image != null) {
				this.SetBackgroundImage(image);
			} else {
				this.HideIlustrationSection();
			}
			

			this.selectedEvent = mapEvent;
			Expression.EvalContext context = SessionRuntime.instance.ExpressionContext;
			// A null or empty override falls back to the event's localized description.
			if (!String.IsNullOrEmpty(shortDescOverride)) {
				this.header.text = shortDescOverride.Trim();
			} else {
				this.header.text = mapEvent.shortDescription?.GetLocalizedString(context)?.Trim();
			}
			if (!String.IsNullOrEmpty(longDescOverride)) {
				this.body.text = longDescOverride.Trim();
			} else {
				this.body.text = mapEvent.longDescription?.GetLocalizedString(context)?.Trim();
			}
			this.textContainer.SetActive(true);

			// For example, with baseW 600 and the default ratios, a body of 1200 characters makes
			// the window 660 wide. A shorter body makes it 480 wide. Only the width changes.
			if (this.body.text.Length >= this.longTextCharacterAmount) {
				this.windowRect.sizeDelta = new Vector2(this.baseW*this.widthManyCharRatio, this.windowRect.sizeDelta.y);
			} else {
				this.windowRect.sizeDelta = new Vector2(this.baseW*this.widthLittleCharRatio, this.windowRect.sizeDelta.y);
			}
			
			this.currentHandler = handleChoice;

			// Returns the previous buttons to the pool before new ones are created.
			Util.ReturnAllChildren(this.choiceButtonContainer);
			// Info mode ignores the event's choices and shows a single OK button. Its index 0 is
			// never looked up in ChoiceDone.
			if (this.infoMode) {
				//create one choice button
				GameObject choiceButton = IxnenexPoolManager.Create(this.choiceButtonPrefab, Vector3.zero, Quaternion.identity, null);
				// The container height is the button height minus 1.
				this.choiceButtonContainer.sizeDelta = new Vector2(this.choiceButtonContainer.sizeDelta.x, choiceButton.GetComponent<RectTransform>().sizeDelta.y - 1);

				choiceButton.transform.SetParent(this.choiceButtonContainer);
				choiceButton.transform.localScale = Vector3.one;
				choiceButton.GetComponent<ChoiceButton>().Init("OK", 0, this.ChoiceDone);
				choiceButton.GetComponent<Button>().interactable = true;
			} else {
				bool isFirst = true;
				for (int i = 0; i < this.activeChoices.Length; i++) {
					GameSession store = Profile.GetSession();
					MapEventBranch action = this.activeChoices[i];

					bool purchaseable = action.CanAfford(store);
					// An unaffordable choice is still shown, as a disabled button, unless it has
					// hideUnusable set.
					if (purchaseable || !action.hideUnusable) {
						bool useFancy = action.style == MapEventBranch.Style.Special;
						GameObject choiceButton = IxnenexPoolManager.Create(useFancy ? this.choiceButtonPrefabFancy : this.choiceButtonPrefab, Vector3.zero, Quaternion.identity, null);
						// Sizes the container from the first created button, multiplied by the
						// count of all choices, including hidden ones.
						if (isFirst) {
							//1px for border, might be a total cludge
							this.choiceButtonContainer.sizeDelta = new Vector2(this.choiceButtonContainer.sizeDelta.x, (choiceButton.GetComponent<RectTransform>().sizeDelta.y - 1) * this.activeChoices.Length);
						}
						isFirst = false;
						choiceButton.transform.SetParent(this.choiceButtonContainer);
						choiceButton.transform.localScale = Vector3.one;
						string choiceBtnLine = action.GetChoiceLine(Profile.GetSession());
						// Falls back to "OK" only when the line is empty and the branch defines no
						// line at all.
						if (choiceBtnLine == "" && action.line == null) {
							choiceBtnLine = "OK";
						}
						if (useFancy) {
							choiceBtnLine = "<color=#8b0e15>! </color>" + choiceBtnLine;
						}
						// Passes i, the index into activeChoices, so ChoiceDone finds the right
						// branch even when earlier choices are hidden.
						choiceButton.GetComponent<ChoiceButton>().Init(choiceBtnLine, i, this.ChoiceDone);
						choiceButton.GetComponent<Button>().interactable = purchaseable;
					}
				}
			}

			// A sliding event opens with the slide animation's override. Everything else uses the
			// menu's default open.
			if (mapEvent != null && mapEvent.slide) {
				GetComponent<SimpleMenu>().OpenWithOverride(GetComponent<UI.MenuOverlaySlideSetup>().OpenAnimation);
			} else {
				GetComponent<SimpleMenu>().Open();
			}
		}

		/// <summary>
		/// Clears the illustration, text and buttons without closing the menu.
		/// </summary>
		public void Wipe() {
			this.HideIlustrationSection();

			this.header.text = "";
			Util.ReturnAllChildren(this.choiceButtonContainer);
			this.body.text = "";
			return;
		}

		/// <summary>
		/// Static, so it can run without a display. Flags apply to the given session, while the
		/// journal entry always goes to Profile.GetSession().
		/// </summary>
		public static void ProcessChoiceSideffects(GameSession session, MapEventBranch choice) {
			if (choice.storyFlags != null) {
				foreach (MapEventBranch.StoryFlagAction action in choice.storyFlags) {
					action.ApplyTo(session);
				}
			}

			if (!String.IsNullOrEmpty(choice.logEntry)) {
				Profile.GetSession().storyJournal.AppendPlainTextRecord(choice.logEntry);
			}
		}
		
		/// <summary>
		/// Info mode closes first and then passes null to the handler. Otherwise side effects run
		/// first, then the optional close, then the handler with the chosen branch.
		/// </summary>
		private void ChoiceDone(int idx) {
			//set flags BEFORE calling any other code, so that event handler can use flags (useful for journal entries and etc)
			if (this.infoMode) {
				this.Close();

				if (this.currentHandler != null) this.currentHandler(null);
				return;
			}
			GameSession store = Profile.GetSession();
			MapEventBranch choice = this.activeChoices[idx];

			ProcessChoiceSideffects(store, choice);

			if (autoClose) this.Close();
			if (this.currentHandler != null) this.currentHandler(choice);
		}

		/// <summary>
		/// Closing goes through SimpleMenu, the same component Show opens.
		/// </summary>
		public void Close() {
			GetComponent<SimpleMenu>().Close();
		}
	}
}
