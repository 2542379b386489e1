using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NorviVan {
	/// <summary>
	/// Plays UI sounds for a button: confirm on click, hover sound on hover, select or pointer
	/// click, each switched by its flag.
	/// </summary>
	public class ButtonSoundPlay : MonoBehaviour, ISelectHandler, IPointerEnterHandler, IPointerClickHandler {
		public bool clickedAuto = true;
		public bool selected = true;
		public bool pointerClick;
		public bool hover;
		public AudioClip activatedOverride;

		private int suppressFrame = 0;
		private const int SUPPRESS_FRAMES = 3;	// wait a few frames after enable for things to settle down, or else joystick-based UI selection will make sounds

		public void ButtonClicked() {
			if (this.activatedOverride != null) {
				MusicHandler.currentHandler.PlayUISound(this.activatedOverride, 1.0f);
				return;
			}
			MusicHolder.instance.PlayButtonConfirm();
		}
		private void OnEnable() {
			// Selections within SUPPRESS_FRAMES of enabling stay silent. Enabled on frame 100,
			// selects on frames 100 to 103 are quiet and frame 104 plays.
			this.suppressFrame = Time.frameCount;
		}

		void Start() {
			if (this.clickedAuto) {
				Button btn = this.GetComponent<Button>();
				if (btn) {
					// Start runs once per component, so disabling and re-enabling does not add a
					// second listener.
					btn.onClick.AddListener(this.ButtonClicked);
				}
			}
		}

		//EventTrigger doesn't event work, so do it ourselves. sadface.
		public void OnPointerEnter(PointerEventData eventData) {
			// A hidden cursor means the pointer is not in use. The moving check stops a sound when
			// a button appears under a still cursor.
			if (!Cursor.visible) return;
			if (!eventData.IsPointerMoving()) return;

			if (this.hover && this.isActiveAndEnabled) MusicHolder.instance.PlayButtonHoverSound();
		}
		public void OnPointerClick(PointerEventData eventData) {
			// This plays the hover sound. The confirm sound comes from the onClick listener added
			// in Start.
			if (this.pointerClick && this.isActiveAndEnabled) MusicHolder.instance.PlayButtonHoverSound();
		}

		public void OnSelect(BaseEventData eventData) { 
			if (!this.selected) return;
			if (!this.isActiveAndEnabled) return;

			if (Time.frameCount - this.suppressFrame <= SUPPRESS_FRAMES) return;

			//only beep responsively to user input, not on UI init, etc
			if (eventData is AxisEventData || eventData is PointerEventData) {
				MusicHolder.instance.PlayButtonHoverSound();
			}
		}
	}
}
