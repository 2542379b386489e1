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
	}
	public class BaseEventData : AbstractEventData
	{
		readonly EventSystem system;
		public BaseEventData(EventSystem eventSystem) { system = eventSystem; }
		public GameObject selectedObject { get => system?.currentSelectedGameObject; set => system?.SetSelectedGameObject(value, this); }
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
	}
	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left, Right, Middle }
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 scrollDelta { get; set; }
		public InputButton button { get; set; }
		public int clickCount { get; set; }
		public GameObject pointerEnter { get; set; }
		public RaycastResult pointerCurrentRaycast { get; set; }
		public bool IsPointerMoving() => delta.sqrMagnitude > 0;
	}

	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
		public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter((PointerEventData)d);
		public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit((PointerEventData)d);
		public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll((PointerEventData)d);
		public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
		public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
		public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);
		public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, d) => h.OnCancel(d);

		/// <summary>
		/// A handler that throws stops the rest and the exception reaches the caller, whereas Unity
		/// catches and logs each handler's exception and goes on.
		/// </summary>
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
		/// <summary>
		/// Counts disabled components too, while Unity counts only handlers that are active and
		/// enabled.
		/// </summary>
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
		protected virtual void OnEnable() { }
		protected virtual void OnDisable() { }
		protected virtual void OnRectTransformDimensionsChange() { }
	}

	public abstract class BaseInputModule : UIBehaviour
	{
	}
	public abstract class BaseRaycaster : UIBehaviour { public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList); }
	/// <summary>
	/// Adds no results, unlike Unity, which casts physics rays from the camera.
	/// </summary>
	public class PhysicsRaycaster : BaseRaycaster { public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { } }
	public class Physics2DRaycaster : PhysicsRaycaster { public int eventMask { get; set; } = -1; }

	public class EventSystem : UIBehaviour
	{
		GameObject selected;
		bool selecting;
		public static EventSystem current { get; set; }
		public GameObject currentSelectedGameObject => selected;
		public bool sendNavigationEvents { get; set; } = true;
		public bool alreadySelecting => selecting;
		protected override void OnEnable() { if (current == null) current = this; }
		/// <summary>
		/// Disabling the current EventSystem leaves current null even when another one is enabled,
		/// whereas Unity falls back to the next enabled one.
		/// </summary>
		protected override void OnDisable() { if (current == this) current = null; }
		public void SetSelectedGameObject(GameObject go) => SetSelectedGameObject(go, new BaseEventData(this));
		public void SetSelectedGameObject(GameObject go, BaseEventData data)
		{
			// A call made while a selection is under way is dropped silently here; Unity logs an
			// error for it.
			if (selecting || go == selected) return;
			selecting = true;
			ExecuteEvents.Execute(selected, data, ExecuteEvents.deselectHandler);
			selected = go;
			ExecuteEvents.Execute(selected, data, ExecuteEvents.selectHandler);
			selecting = false;
		}
	}

	public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected, Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel }
	/// <summary>
	/// Pointer down and up, drag, drop, scroll and update-selected entries never fire, as those
	/// handlers are not implemented here, unlike Unity's EventTrigger.
	/// </summary>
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
