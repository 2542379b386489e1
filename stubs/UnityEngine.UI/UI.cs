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
		public Canvas canvas => GetComponentInParent<Canvas>();
		public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
		public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled && raycastTarget;
		public virtual void SetAllDirty() { }
		public virtual void SetVerticesDirty() { }
		public virtual void SetMaterialDirty() { }
		public virtual void SetLayoutDirty() { }
		public virtual void CrossFadeColor(Color target, float duration, bool ignoreTimeScale, bool useAlpha) => color = target;
		public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
	}
	public abstract class MaskableGraphic : Graphic, IMaskable { public bool maskable { get; set; } = true; }

	public class Image : MaskableGraphic, ILayoutElement
	{
		public enum Type { Simple, Sliced, Tiled, Filled }
		public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
		public Sprite sprite { get; set; }
		public Sprite overrideSprite { get => sprite; set => sprite = value; }
		public Type type { get; set; }
		public FillMethod fillMethod { get; set; }
		public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
		float fill = 1;
		public bool preserveAspect { get; set; }
		public bool fillClockwise { get; set; } = true;
		public int fillOrigin { get; set; }
		public float pixelsPerUnitMultiplier { get; set; } = 1;
		public override Texture mainTexture => sprite?.texture;
		public void SetNativeSize() { if (sprite != null && rectTransform != null) rectTransform.sizeDelta = sprite.rect.size; }
		public float preferredWidth => sprite?.rect.width ?? 0;
		public float preferredHeight => sprite?.rect.height ?? 0;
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
		public bool wrapAround { get; set; }
		public Selectable selectOnUp { get; set; }
		public Selectable selectOnDown { get; set; }
		public Selectable selectOnLeft { get; set; }
		public Selectable selectOnRight { get; set; }
		public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
	}
	[Serializable]
	public struct ColorBlock
	{
		public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
		public float colorMultiplier, fadeDuration;
		public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1, fadeDuration = 0.1f };
	}
	[Serializable]
	public struct SpriteState { public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite; }

	public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		public enum Transition { None, ColorTint, SpriteSwap, Animation }
		protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
		protected static Selectable[] s_Selectables = new Selectable[10];
		protected static int s_SelectableCount;
		public static Selectable[] allSelectablesArray { get { var a = new Selectable[s_SelectableCount]; Array.Copy(s_Selectables, a, s_SelectableCount); return a; } }
		public static int allSelectableCount => s_SelectableCount;

		bool isInteractable = true;
		bool hovered, pressed, isSelected;
		public bool interactable { get => isInteractable; set { isInteractable = value; OnSetProperty(); } }
		public Navigation navigation { get; set; } = Navigation.defaultNavigation;
		public Transition transition { get; set; } = Transition.ColorTint;
		public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
		public SpriteState spriteState { get; set; }
		public Graphic targetGraphic { get; set; }
		public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
		public Animator animator => GetComponent<Animator>();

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
		protected bool IsHighlighted() => hovered;
		protected bool IsPressed() => pressed;
		void OnSetProperty() => DoStateTransition(currentSelectionState, false);
		protected virtual void DoStateTransition(SelectionState state, bool instant) { }
		protected virtual void InstantClearState() { hovered = pressed = false; }

		public virtual void Select()
		{
			if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
			EventSystem.current.SetSelectedGameObject(gameObject);
		}
		public virtual void OnSelect(BaseEventData eventData) { isSelected = true; OnSetProperty(); }
		public virtual void OnDeselect(BaseEventData eventData) { isSelected = false; OnSetProperty(); }
		public virtual void OnPointerEnter(PointerEventData eventData) { hovered = true; OnSetProperty(); }
		public virtual void OnPointerExit(PointerEventData eventData) { hovered = false; OnSetProperty(); }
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
		public enum ToggleTransition { None, Fade }
		bool on;
		ToggleGroup toggleGroup;
		public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
		public Graphic graphic { get; set; }
		public ToggleTransition toggleTransition { get; set; }
		public ToggleGroup group { get => toggleGroup; set { toggleGroup?.Unregister(this); toggleGroup = value; toggleGroup?.Register(this); } }
		public bool isOn { get => on; set => Set(value, true); }
		public void SetIsOnWithoutNotify(bool value) => Set(value, false);
		void Set(bool value, bool notify)
		{
			if (on == value) return;
			on = value;
			if (on) toggleGroup?.NotifyToggleOn(this, notify);
			if (notify) onValueChanged.Invoke(on);
		}
		void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
		public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Flip(); }
		public virtual void OnSubmit(BaseEventData eventData) => Flip();
	}
	public class ToggleGroup : UIBehaviour
	{
		readonly List<Toggle> toggles = new List<Toggle>();
		public bool allowSwitchOff { get; set; }
		internal void Register(Toggle t) { if (!toggles.Contains(t)) toggles.Add(t); }
		internal void Unregister(Toggle t) => toggles.Remove(t);
		internal void NotifyToggleOn(Toggle t, bool notify)
		{
			foreach (var o in toggles.ToArray())
				if (o != t) { if (notify) o.isOn = false; else o.SetIsOnWithoutNotify(false); }
		}
		public bool AnyTogglesOn() => toggles.Exists(t => t.isOn);
		public IEnumerable<Toggle> ActiveToggles() => toggles.FindAll(t => t.isOn);
		public void SetAllTogglesOff(bool sendCallback = true) { foreach (var t in toggles) if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
	}

	public class Slider : Selectable
	{
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
		float current, min, max = 1;
		public SliderEvent onValueChanged { get; set; } = new SliderEvent();
		public bool wholeNumbers { get; set; }
		public Direction direction { get; set; }
		public RectTransform fillRect { get; set; }
		public RectTransform handleRect { get; set; }
		public float minValue { get => min; set { min = value; Set(current, true); } }
		public float maxValue { get => max; set { max = value; Set(current, true); } }
		public float value { get => current; set => Set(value, true); }
		public float normalizedValue { get => Mathf.InverseLerp(min, max, current); set => this.value = Mathf.Lerp(min, max, value); }
		public void SetValueWithoutNotify(float v) => Set(v, false);
		void Set(float v, bool notify)
		{
			v = Mathf.Clamp(v, min, max);
			if (wholeNumbers) v = Mathf.Round(v);
			if (current == v) return;
			current = v;
			if (notify) onValueChanged.Invoke(v);
		}
	}

	public class Scrollbar : Selectable
	{
		[Serializable] public class ScrollEvent : UnityEvent<float> { }
		float current;
		public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
		public float size { get; set; } = 0.2f;
		public float value { get => current; set { value = Mathf.Clamp01(value); if (current == value) return; current = value; onValueChanged.Invoke(value); } }
	}

	public class ScrollRect : UIBehaviour, IScrollHandler
	{
		public enum MovementType { Unrestricted, Elastic, Clamped }
		public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
		Vector2 normalized;
		public RectTransform content { get; set; }
		public RectTransform viewport { get; set; }
		public bool horizontal { get; set; } = true;
		public bool vertical { get; set; } = true;
		public MovementType movementType { get; set; } = MovementType.Elastic;
		public bool inertia { get; set; } = true;
		public float scrollSensitivity { get; set; } = 1;
		public Vector2 velocity { get; set; }
		public Scrollbar horizontalScrollbar { get; set; }
		public Scrollbar verticalScrollbar { get; set; }
		public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
		public Vector2 normalizedPosition { get => normalized; set { if (normalized == value) return; normalized = value; onValueChanged.Invoke(value); } }
		public float horizontalNormalizedPosition { get => normalized.x; set => normalizedPosition = new Vector2(value, normalized.y); }
		public float verticalNormalizedPosition { get => normalized.y; set => normalizedPosition = new Vector2(normalized.x, value); }
		public void StopMovement() => velocity = Vector2.zero;
		public virtual void OnScroll(PointerEventData data)
		{
			var d = data.scrollDelta * scrollSensitivity * 0.01f;
			normalizedPosition = new Vector2(horizontal ? Mathf.Clamp01(normalized.x - d.x) : normalized.x, vertical ? Mathf.Clamp01(normalized.y + d.y) : normalized.y);
		}
	}

	public class LayoutElement : UIBehaviour, ILayoutElement
	{
		public bool ignoreLayout { get; set; }
		public float minWidth { get; set; } = -1;
		public float minHeight { get; set; } = -1;
		public float preferredWidth { get; set; } = -1;
		public float preferredHeight { get; set; } = -1;
		public float flexibleWidth { get; set; } = -1;
		public float flexibleHeight { get; set; } = -1;
	}
	public abstract class LayoutGroup : UIBehaviour, ILayoutGroup, ILayoutElement
	{
		public RectOffset padding { get; set; } = new RectOffset();
		public TextAnchor childAlignment { get; set; }
		public virtual void SetLayoutHorizontal() { }
		public virtual void SetLayoutVertical() { }
		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }
	}
	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		public float spacing { get; set; }
		public bool childControlWidth { get; set; }
		public bool childControlHeight { get; set; }
		public bool childForceExpandWidth { get; set; } = true;
		public bool childForceExpandHeight { get; set; } = true;
	}
	public class GridLayoutGroup : LayoutGroup
	{
		public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
		public Vector2 cellSize { get; set; } = new Vector2(100, 100);
		public Vector2 spacing { get; set; }
		public Constraint constraint { get; set; }
		public int constraintCount { get; set; } = 2;
	}
	public class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
		public ScaleMode uiScaleMode { get; set; }
		public float scaleFactor { get; set; } = 1;
		public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
		public float matchWidthOrHeight { get; set; }
	}
	public class GraphicRaycaster : BaseRaycaster { public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { } }
	public static class LayoutRebuilder
	{
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
		public static void MarkLayoutForRebuild(RectTransform rect) { }
	}
}

namespace UnityEngine
{
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
