/*
 * Shows one map node as an icon: the sprite sets the icon's size and centring, the tooltip is
 * enabled only for non-empty text, and RefreshState greys out completed nodes, clearing their
 * tooltips, and pulses walkable ones.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan {
	public class MapWaypoint : MonoBehaviour {
		public MapState.Node config;
		public Image icon;
		public DOTweenAnimation pulseAnimation;

		public void SetTooltip(string text) {
			var hint = GetComponent<UITextHint>();
			hint.tooltipDesc = text;
			hint.enabled = !string.IsNullOrEmpty(text);
		}

		public void SetSprite(Sprite sprite) {
			icon.sprite = sprite;
			var size = sprite.rect.size;
			icon.rectTransform.sizeDelta = size;
			// Integer halving of the rounded size centres the icon, so a 33×20 sprite is placed at
			// (-16, -10).
			icon.rectTransform.anchoredPosition = new Vector2(
				-Mathf.RoundToInt(size.x) / 2,
				-Mathf.RoundToInt(size.y) / 2
			);
		}

		public void RefreshState(bool walkable = false) {
			icon.color = config.completed ? Color.gray : Color.white;
			if (config.completed) {
				SetTooltip("");
			}
			if (walkable) {
				transform.localScale = Vector3.one;
				pulseAnimation.DOPlay();
			} else {
				// Pausing leaves the tween mid-pulse, so the scale is reset to one afterwards.
				pulseAnimation.DOPause();
				transform.localScale = Vector3.one;
			}
		}
	}
}
