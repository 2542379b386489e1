// Stand-in for UnityEngine.UI: graphics, selectables and layout components holding their values, with onClick/onValueChanged raised when they change.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public interface ILayoutElement { }
	public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
	public interface ILayoutSelfController : ILayoutController { }
	public interface ILayoutGroup : ILayoutController { }
	public interface IMaskable { }

	public abstract class Graphic : UIBehaviour
	{
		public virtual Color color { get; set; } = Color.white;
		public bool raycastTarget { get; set; } = true;
		public virtual Material material { get; set; }
		public virtual Texture mainTexture => null;
		public RectTransform rectTransform => transform as RectTransform;
		/// <summary>
		/// The point and camera are ignored and no raycast filters such as CanvasGroup are asked,
		/// whereas Unity's Graphic consults the filters up its hierarchy.
		/// </summary>
		public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled && raycastTarget;
	}
	public abstract class MaskableGraphic : Graphic, IMaskable { public bool maskable { get; set; } = true; }

	public class Image : MaskableGraphic, ILayoutElement
	{
		public enum Type { Simple, Sliced, Tiled, Filled }
		public Sprite sprite { get; set; }
		public Type type { get; set; }
		public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
		float fill = 1;
		public override Texture mainTexture => sprite?.texture;
	}
	public class RawImage : MaskableGraphic
	{
		public Texture texture { get; set; }
		public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
		public override Texture mainTexture => texture;
	}
	public class Text : MaskableGraphic { public string text { get; set; } }

	[Serializable]
	public struct Navigation
	{
		[Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
		public Mode mode { get; set; }
		public Selectable selectOnUp { get; set; }
		public Selectable selectOnDown { get; set; }
		public Selectable selectOnLeft { get; set; }
		public Selectable selectOnRight { get; set; }
		public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
	}

	public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
		protected static Selectable[] s_Selectables = new Selectable[10];
		protected static int s_SelectableCount;

		bool isInteractable = true;
		bool hovered, pressed, isSelected;
		public bool interactable { get => isInteractable; set { isInteractable = value; OnSetProperty(); } }
		public Navigation navigation { get; set; } = Navigation.defaultNavigation;
		public Graphic targetGraphic { get; set; }
		public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

		protected override void OnEnable()
		{
			base.OnEnable();
			if (s_SelectableCount == s_Selectables.Length) Array.Resize(ref s_Selectables, s_Selectables.Length * 2);
			s_Selectables[s_SelectableCount++] = this;
		}
		protected override void OnDisable()
		{
			var i = Array.IndexOf(s_Selectables, this, 0, s_SelectableCount);
			if (i >= 0) { s_Selectables[i] = s_Selectables[--s_SelectableCount]; s_Selectables[s_SelectableCount] = null; }
			base.OnDisable();
		}

		public virtual bool IsInteractable()
		{
			if (!isInteractable) return false;
			for (var t = transform; t != null; t = t.parent)
			{
				var g = t.GetComponent<CanvasGroup>();
				if (g != null && g.enabled) { if (!g.interactable) return false; if (g.ignoreParentGroups) break; }
			}
			return true;
		}
		protected SelectionState currentSelectionState => !IsInteractable() ? SelectionState.Disabled : pressed ? SelectionState.Pressed : isSelected ? SelectionState.Selected : hovered ? SelectionState.Highlighted : SelectionState.Normal;
		protected bool IsPressed() => pressed;
		void OnSetProperty() => DoStateTransition(currentSelectionState, false);
		/// <summary>
		/// Does nothing, so no colour tint, sprite swap or animation follows a state change, unlike
		/// Unity's Selectable.
		/// </summary>
		protected virtual void DoStateTransition(SelectionState state, bool instant) { }

		public virtual void Select()
		{
			if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
			EventSystem.current.SetSelectedGameObject(gameObject);
		}
		public virtual void OnSelect(BaseEventData eventData) { isSelected = true; OnSetProperty(); }
		public virtual void OnDeselect(BaseEventData eventData) { isSelected = false; OnSetProperty(); }
		public virtual void OnPointerEnter(PointerEventData eventData) { hovered = true; OnSetProperty(); }
		public virtual void OnPointerExit(PointerEventData eventData) { hovered = false; OnSetProperty(); }
		/// <summary>
		/// Any mouse button sets pressed and nothing gets selected, whereas Unity's Selectable
		/// reacts only to the left button and selects itself on press.
		/// </summary>
		public virtual void OnPointerDown(PointerEventData eventData) { pressed = true; OnSetProperty(); }
		public virtual void OnPointerUp(PointerEventData eventData) { pressed = false; OnSetProperty(); }
		public virtual void OnMove(AxisEventData eventData)
		{
			Selectable next = null;
			switch (eventData.moveDir)
			{
				case MoveDirection.Left: next = FindSelectableOnLeft(); break;
				case MoveDirection.Right: next = FindSelectableOnRight(); break;
				case MoveDirection.Up: next = FindSelectableOnUp(); break;
				case MoveDirection.Down: next = FindSelectableOnDown(); break;
			}
			if (next != null && next.IsActive()) { eventData.selectedObject = next.gameObject; }
		}

		public Selectable FindSelectable(Vector3 dir)
		{
			Selectable best = null; var bestScore = float.NegativeInfinity;
			var pos = transform.position;
			for (var i = 0; i < s_SelectableCount; i++)
			{
				var s = s_Selectables[i];
				if (s == this || s == null || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None) continue;
				var v = s.transform.position - pos;
				var dot = Vector3.Dot(dir, v);
				if (dot <= 0) continue;
				var score = dot / v.sqrMagnitude;
				if (score > bestScore) { bestScore = score; best = s; }
			}
			return best;
		}
		/// <summary>
		/// Only Explicit mode is told apart here: a Vertical-only selectable still searches left
		/// and right, while Unity searches sideways only with Horizontal set and up or down only
		/// with Vertical set.
		/// </summary>
		public virtual Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft : FindSelectable(Vector3.left);
		public virtual Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight : FindSelectable(Vector3.right);
		public virtual Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnUp : FindSelectable(Vector3.up);
		public virtual Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnDown : FindSelectable(Vector3.down);
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable] public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
		void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
		public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
		public virtual void OnSubmit(BaseEventData eventData) => Press();
	}

	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable] public class ToggleEvent : UnityEvent<bool> { }
		bool on;
		public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
		public bool isOn { get => on; set => Set(value, true); }
		public void SetIsOnWithoutNotify(bool value) => Set(value, false);
		void Set(bool value, bool notify)
		{
			if (on == value) return;
			on = value;
			if (notify) onValueChanged.Invoke(on);
		}
		void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
		public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Flip(); }
		public virtual void OnSubmit(BaseEventData eventData) => Flip();
	}
	public class Slider : Selectable
	{
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		float current, max = 1;
		public SliderEvent onValueChanged { get; set; } = new SliderEvent();
		public bool wholeNumbers { get; set; }
		public float maxValue { get => max; set { max = value; Set(current, true); } }
		public float value { get => current; set => Set(value, true); }
		public void SetValueWithoutNotify(float v) => Set(v, false);
		void Set(float v, bool notify)
		{
			// The lower bound is always 0, as this stub has no minValue.
			v = Mathf.Clamp(v, 0, max);
			if (wholeNumbers) v = Mathf.Round(v);
			if (current == v) return;
			current = v;
			if (notify) onValueChanged.Invoke(v);
		}
	}

	public class ScrollRect : UIBehaviour, IScrollHandler
	{
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
		Vector2 normalized;
		public RectTransform content { get; set; }
		public RectTransform viewport { get; set; }
		public bool horizontal { get; set; } = true;
		public bool vertical { get; set; } = true;
		public float scrollSensitivity { get; set; } = 1;
		public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
		public Vector2 normalizedPosition { get => normalized; set { if (normalized == value) return; normalized = value; onValueChanged.Invoke(value); } }
		public float horizontalNormalizedPosition { get => normalized.x; set => normalizedPosition = new Vector2(value, normalized.y); }
		public float verticalNormalizedPosition { get => normalized.y; set => normalizedPosition = new Vector2(normalized.x, value); }
		public virtual void OnScroll(PointerEventData data)
		{
			// Moves the normalized position directly by a hundredth of scrollDelta times
			// scrollSensitivity, clamped to 0..1, instead of moving the content in pixels as Unity
			// does; scrollDelta (0, 10) at y 0.5 gives y 0.6.
			var d = data.scrollDelta * scrollSensitivity * 0.01f;
			normalizedPosition = new Vector2(horizontal ? Mathf.Clamp01(normalized.x - d.x) : normalized.x, vertical ? Mathf.Clamp01(normalized.y + d.y) : normalized.y);
		}
	}

	public class LayoutElement : UIBehaviour, ILayoutElement
	{
		public float minWidth { get; set; } = -1;
		public float minHeight { get; set; } = -1;
		public float preferredWidth { get; set; } = -1;
		public float preferredHeight { get; set; } = -1;
	}
	public abstract class LayoutGroup : UIBehaviour, ILayoutGroup, ILayoutElement
	{
		public RectOffset padding { get; set; } = new RectOffset();
		public virtual void SetLayoutHorizontal() { }
		public virtual void SetLayoutVertical() { }
	}
	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
	}
	public class GridLayoutGroup : LayoutGroup
	{
		public Vector2 cellSize { get; set; } = new Vector2(100, 100);
		public Vector2 spacing { get; set; }
		public int constraintCount { get; set; } = 2;
	}
	public class CanvasScaler : UIBehaviour
	{
		public float scaleFactor { get; set; } = 1;
	}
	public class GraphicRaycaster : BaseRaycaster { public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { } }
	public static class LayoutRebuilder
	{
		/// <summary>
		/// Does nothing; no layout is computed here, unlike Unity, which rebuilds the layout under
		/// the root at once.
		/// </summary>
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
	}
}

namespace UnityEngine
{
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
