/*
 * Plays UI sounds for a Toggle. When clickedAuto is set, Start subscribes ValueChanged to the
 * Toggle's changes. Hovering with a visible, moving pointer plays the hover sound when hover is
 * set.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NorviVan {
	public class ToggleSoundPlay : MonoBehaviour, IPointerEnterHandler {
		public bool clickedAuto = true;
		public bool selected = true;
		public bool pointerClick;
		public bool hover;

		public AudioClip activatedOverride;
	
		/// <summary>
		/// Runs on both switching on and switching off. An assigned override clip replaces the
		/// standard confirm sound.
		/// </summary>
		public void ValueChanged(bool isOn) {
			if (this.activatedOverride != null) {
				MusicHandler.currentHandler.PlayUISound(this.activatedOverride, 1.0f);
				return;
			}
			
			MusicHolder.instance.PlayButtonConfirm();
		}

		void Start() {
			if (this.clickedAuto) {
				Toggle tog = this.GetComponent<Toggle>();
				if (tog) {
					tog.onValueChanged.AddListener(this.ValueChanged);
				}
			}
		}

		//EventTrigger doesn't event work, so do it ourselves. sadface.
		public void OnPointerEnter(PointerEventData eventData) {
			if (!Cursor.visible) return;
			if (!eventData.IsPointerMoving()) return;

			if (this.hover && this.isActiveAndEnabled) MusicHolder.instance.PlayButtonHoverSound();
		}
	}
}
