// Stand-in for UnityEngine.EventSystems: event data, handler interfaces, ExecuteEvents dispatch and the EventSystem's selection.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
	public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
	public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
	public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
	public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
	public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }
	public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }

	public enum MoveDirection { Left, Up, Right, Down, None }

	public abstract class AbstractEventData
	{
		protected bool m_Used;
		public virtual void Use() => m_Used = true;
		public virtual void Reset() => m_Used = false;
		public virtual bool used => m_Used;
	}
	public class BaseEventData : AbstractEventData
	{
		readonly EventSystem system;
		public BaseEventData(EventSystem eventSystem) { system = eventSystem; }
		public GameObject selectedObject { get => system?.currentSelectedGameObject; set => system?.SetSelectedGameObject(value, this); }
		public BaseInputModule currentInputModule => system?.currentInputModule;
	}
	public class AxisEventData : BaseEventData
	{
		public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
		public Vector2 moveVector { get; set; }
		public MoveDirection moveDir { get; set; }
	}
	public struct RaycastResult
	{
		public GameObject gameObject { get; set; }
		public float distance;
		public Vector3 worldPosition;
		public Vector2 screenPosition;
		public bool isValid => gameObject != null;
	}
	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left, Right, Middle }
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
		public int pointerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 pressPosition { get; set; }
		public Vector2 scrollDelta { get; set; }
		public InputButton button { get; set; }
		public int clickCount { get; set; }
		public float clickTime { get; set; }
		public bool dragging { get; set; }
		public bool eligibleForClick { get; set; }
		public bool useDragThreshold { get; set; }
		public GameObject pointerEnter { get; set; }
		public GameObject pointerPress { get; set; }
		public GameObject pointerDrag { get; set; }
		public GameObject pointerClick { get; set; }
		public GameObject rawPointerPress { get; set; }
		public GameObject lastPress { get; set; }
		public RaycastResult pointerCurrentRaycast { get; set; }
		public RaycastResult pointerPressRaycast { get; set; }
		public List<GameObject> hovered { get; } = new List<GameObject>();
		public Camera enterEventCamera => null;
		public Camera pressEventCamera => null;
		public bool IsPointerMoving() => delta.sqrMagnitude > 0;
		public bool IsScrolling() => scrollDelta.sqrMagnitude > 0;
	}

	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
		public static T ValidateEventData<T>(BaseEventData data) where T : class => data as T;
		public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter((PointerEventData)d);
		public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit((PointerEventData)d);
		public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown((PointerEventData)d);
		public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp((PointerEventData)d);
		public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick((PointerEventData)d);
		public static EventFunction<IPointerMoveHandler> pointerMoveHandler { get; } = (h, d) => h.OnPointerMove((PointerEventData)d);
		public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll((PointerEventData)d);
		public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
		public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
		public static EventFunction<IMoveHandler> moveHandler { get; } = (h, d) => h.OnMove((AxisEventData)d);
		public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);
		public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, d) => h.OnCancel(d);
		public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, d) => h.OnUpdateSelected(d);

		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			if (target == null) return false;
			var handlers = new List<T>();
			foreach (var c in target.GetComponents<T>())
				if (!(c is Behaviour b) || b.isActiveAndEnabled) handlers.Add(c);
			foreach (var h in handlers) functor(h, eventData);
			return handlers.Count > 0;
		}
		public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
		{
			for (var t = root?.transform; t != null; t = t.parent)
				if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
			return null;
		}
		public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => go != null && go.GetComponents<T>().Length > 0;
		public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
		{
			for (var t = root?.transform; t != null; t = t.parent)
				if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
			return null;
		}
	}

	public abstract class UIBehaviour : MonoBehaviour
	{
		public virtual bool IsActive() => isActiveAndEnabled;
		protected virtual void Awake() { }
		protected virtual void OnEnable() { }
		protected virtual void Start() { }
		protected virtual void OnDisable() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnRectTransformDimensionsChange() { }
		protected virtual void OnTransformParentChanged() { }
		protected virtual void OnValidate() { }
	}

	public abstract class BaseInputModule : UIBehaviour
	{
		protected EventSystem eventSystem => GetComponent<EventSystem>();
		public virtual void Process() { }
		public virtual bool IsPointerOverGameObject(int pointerId) => false;
	}
	public abstract class BaseRaycaster : UIBehaviour { public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList); }
	public class PhysicsRaycaster : BaseRaycaster { public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { } }
	public class Physics2DRaycaster : PhysicsRaycaster { public int eventMask { get; set; } = -1; }

	public class EventSystem : UIBehaviour
	{
		GameObject selected;
		bool selecting;
		public static EventSystem current { get; set; }
		public GameObject currentSelectedGameObject => selected;
		public GameObject firstSelectedGameObject { get; set; }
		public bool sendNavigationEvents { get; set; } = true;
		public bool alreadySelecting => selecting;
		public int pixelDragThreshold { get; set; } = 10;
		public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
		protected override void OnEnable() { if (current == null) current = this; }
		protected override void OnDisable() { if (current == this) current = null; }
		public void SetSelectedGameObject(GameObject go) => SetSelectedGameObject(go, new BaseEventData(this));
		public void SetSelectedGameObject(GameObject go, BaseEventData data)
		{
			if (selecting || go == selected) return;
			selecting = true;
			ExecuteEvents.Execute(selected, data, ExecuteEvents.deselectHandler);
			selected = go;
			ExecuteEvents.Execute(selected, data, ExecuteEvents.selectHandler);
			selecting = false;
		}
		public bool IsPointerOverGameObject() => false;
		public bool IsPointerOverGameObject(int pointerId) => false;
		public void RaycastAll(PointerEventData data, List<RaycastResult> results) { }
	}

	public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected, Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel }
	public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler, IMoveHandler, ISubmitHandler, ICancelHandler
	{
		[Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }
		[Serializable] public class Entry { public EventTriggerType eventID = EventTriggerType.PointerClick; public TriggerEvent callback = new TriggerEvent(); }
		public List<Entry> triggers { get; set; } = new List<Entry>();
		void Fire(EventTriggerType id, BaseEventData data) { foreach (var e in triggers.ToArray()) if (e.eventID == id) e.callback.Invoke(data); }
		public virtual void OnPointerEnter(PointerEventData d) => Fire(EventTriggerType.PointerEnter, d);
		public virtual void OnPointerExit(PointerEventData d) => Fire(EventTriggerType.PointerExit, d);
		public virtual void OnPointerClick(PointerEventData d) => Fire(EventTriggerType.PointerClick, d);
		public virtual void OnSelect(BaseEventData d) => Fire(EventTriggerType.Select, d);
		public virtual void OnDeselect(BaseEventData d) => Fire(EventTriggerType.Deselect, d);
		public virtual void OnMove(AxisEventData d) => Fire(EventTriggerType.Move, d);
		public virtual void OnSubmit(BaseEventData d) => Fire(EventTriggerType.Submit, d);
		public virtual void OnCancel(BaseEventData d) => Fire(EventTriggerType.Cancel, d);
	}
}
