/*
 * Implements a menu component that gates keyboard and gamepad focus. Open and Close act only from
 * the Closed and Opened states. Each either invokes an inspector-assigned override event or asks
 * MenuManager to open or close the menu. InputEnable and InputDisable switch the canvas group and
 * extra behaviours on and off, and may show or hide the object. While input is enabled and
 * keepFocus is set, each Update pulls focus back into the menu when it strays and remembers the
 * last valid selection, so SelectDefault can restore it. When the object is disabled, any
 * selection inside it is cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using NorviVan;
using NorviVan.UI;

public class SimpleMenu : MonoBehaviour, IMenu, InputFocusManager.IInputConsumer, ICancelHandler, IPointerClickHandler
{
	/// <summary>
	/// When true, a cancel event closes the menu, but only while it is interactable.
	/// </summary>
	public bool closeOnCancel = true;
	/// <summary>
	/// While input is enabled, focus is pulled back into the menu every frame and again on pointer
	/// clicks.
	/// </summary>
	public bool keepFocus = true;
	
	public CanvasGroup canvasGroup;
	public GameObject overlay;
	public GameObject window;
	public GameObject firstSelected;

	/// <summary>
	/// When set, SelectDefault searches the children of FirstSelectableRoot rather than selecting
	/// it directly.
	/// </summary>
	public bool selectFirstInteractableChild;
	/// <summary>
	/// When set, SetVisible never activates or deactivates this GameObject itself.
	/// </summary>
	public bool externalVisibilityControl;

	/// <summary>
	/// The last valid selection, recorded by Update. It is cleared on Close, so a reopened menu
	/// starts from its default.
	/// </summary>
	Selectable lastSelected;
	
	public bool hideOnDisable = false; // Automatically hide the object when the input is disabled
	public bool destroyOnClose = false; // Destroy when closed
	
	/// <summary>
	/// Changes as soon as Open or Close is requested, before the transition finishes. Toggle
	/// decides its action from it.
	/// </summary>
	bool opened = false;
	bool inputEnabled = false;
	
	[Header("Events")]
	public UnityEvent openOverride;
	public UnityEvent closeOverride;
	
	[SerializeField] private UnityEvent onOpen = new UnityEvent();
	public UnityEvent OnOpen => onOpen;
	
    [SerializeField] private UnityEvent onClose = new UnityEvent();
    public UnityEvent OnClose => onClose;
	
	
	/* IMenu interface */
	
	public string GetId() { return this.gameObject.name; }

	public bool Openeed => opened;

	public bool InputEnabled => inputEnabled;
	
	public IMenu.State state { get; set; }
	
	public int group = 0;
	public List<MonoBehaviour> additionalInteractable;
	
	/// <summary>
	/// Starting point for default selection: firstSelected if set, otherwise this menu's own
	/// GameObject.
	/// </summary>
	GameObject FirstSelectableRoot {
		get {
			if (firstSelected != null) {
				return firstSelected;
			}
			return gameObject;
		}
	}
	
	void Awake()
	{
	}
	
	/// <summary>
	/// additionalInteractable holds behaviours outside the canvas group; they are enabled and
	/// disabled together with it.
	/// </summary>
	void EnableInteractables(bool value)
	{
		if (canvasGroup != null) {
			canvasGroup.interactable = value;
		}
		if (additionalInteractable != null) {
			foreach (var c in additionalInteractable) {
				c.enabled = value;
			}
		}
	}
	
	/// <summary>
	/// Cuts interaction without hiding anything, then notifies MenuManager.
	/// </summary>
	public void EarlyDisableInput()
	{
		EnableInteractables(false);
		inputEnabled = false;
		MenuManager.SendMenuEvent(this, MenuEvent.Type.InputDisabled);
	}
	
	/// <summary>
	/// With early set, the menu stays visible even when hideOnDisable is on.
	/// </summary>
	public void InputDisable(bool early=false)
	{
		EarlyDisableInput(); 
		if (hideOnDisable && !early) {
			SetVisible(false);
		}
	}
	
	/// <summary>
	/// Selection is first cleared, so SelectDefault starts from nothing. This happens only when
	/// firstSelected is assigned.
	/// </summary>
	public void InputEnable(bool firstTime)
	{
		inputEnabled = true; 
		EnableInteractables(true);
		
		if (hideOnDisable) {
			SetVisible(true);
		}
		
		MenuManager.SendMenuEvent(this, MenuEvent.Type.InputEnabled);
		
		if (firstTime) {
			if (firstSelected != null) {
				EventSystem.current.SetSelectedGameObject(null);
				SelectDefault(true); // make sure it's selected when enabling input
			}
		}
		else {
			if (firstSelected != null) {
				EventSystem.current.SetSelectedGameObject(null);
				SelectDefault(true); // make sure it's selected when enabling input
			}
		}
	}

	public GameObject Overlay()
	{
		return overlay;
	}

	/// <summary>
	/// With destroyOnClose set, any call made while the state is Closed or Closing destroys the
	/// object, even a call made to show it. This happens even under external visibility control.
	/// </summary>
	public void SetVisible(bool show)
	{
		if (!externalVisibilityControl) {
			gameObject.SetActive(show);
		}
		
		if (destroyOnClose) {
			if (state == IMenu.State.Closed || state == IMenu.State.Closing) {
				Destroy(gameObject);
			}
		}
	}
	
	public GameObject Window()
	{
		return window;
	}
	
	/// <summary>
	/// A non-interactable canvas group blocks closing, so cancel does nothing while input is
	/// disabled.
	/// </summary>
	public void OnCancel(BaseEventData eventData) {
		if (closeOnCancel) {
			if (canvasGroup == null || canvasGroup.interactable) {
				Close();
			}
		}
	}
	
	/// <summary>
	/// The override counts only if it has persistent, inspector-assigned listeners. Listeners added
	/// only in code are ignored, and AttemptOpen is used instead.
	/// </summary>
	public void Open()
	{
		if (state != IMenu.State.Closed) return;
		opened = true;
		if (openOverride != null && openOverride.GetPersistentEventCount() > 0)
			openOverride.Invoke();
		else
			MenuManager.AttemptOpen(this, false, true);
	}
	
	public void OpenWithOverride(System.Action overrideFunc)
	{
		if (state != IMenu.State.Closed) return;
		opened = true;
		if (overrideFunc != null)
			overrideFunc();
		else
			MenuManager.AttemptOpen(this, false, true);
	}
	
	public void Close()
	{
		if (state != IMenu.State.Opened) return;
		opened = false;
		lastSelected = null;
		if (closeOverride != null && closeOverride.GetPersistentEventCount() > 0)
			closeOverride.Invoke();
		else
			MenuManager.AttemptClose(this, true);
	}
	
	public void Toggle() {
		if (opened)
			Close();
		else
			Open();
	}
	
	/// <summary>
	/// Reused buffer for GetComponentsInChildren, so repeated searches don't allocate a new list
	/// each time.
	/// </summary>
	List<Selectable> childrenSelectableResults = new List<Selectable>();
	
	/// <summary>
	/// Scans root's active direct children in order; root's own components are not considered. For
	/// each child, it takes the first interactable Selectable that is a valid target under
	/// subtreeRoot. If that Selectable sits under an ISelectionGroup inside subtreeRoot with a
	/// valid group target, the group target is selected instead. Returns false, leaving the
	/// selection unchanged, when nothing qualifies.
	/// </summary>
	public static bool SelectFirstInteractableChild(GameObject root, Transform subtreeRoot, List<Selectable> childrenSelectableResults=null)
	{
		if (childrenSelectableResults == null) {
			childrenSelectableResults = new List<Selectable>();
		}
		for (int i = 0, max = root.transform.childCount; i < max; i++)
		{
			GameObject child = root.transform.GetChild(i)?.gameObject;
			if (child != null && child.activeInHierarchy)
			{
				child.GetComponentsInChildren(false, childrenSelectableResults);
				foreach (var selectableChild in childrenSelectableResults)
				if (selectableChild && selectableChild.interactable && GoodSelectionTarget(selectableChild, subtreeRoot))
				{
					var groupAnalog = selectableChild.GetComponentInParent<ISelectionGroup>();
					if (groupAnalog != null)
					{
						MonoBehaviour groupMono = (MonoBehaviour)groupAnalog;
						Selectable selectTarget = groupAnalog.GetGroupTarget();
						if (groupMono != null && groupMono.transform.IsChildOf(subtreeRoot) && GoodSelectionTarget(selectTarget, subtreeRoot))
						{
							EventSystem.current.SetSelectedGameObject(selectTarget.gameObject);
							return true;
						}
					}
					
					EventSystem.current.SetSelectedGameObject(selectableChild.gameObject);
					return true;
				}
			}
		}

		return false;
	}
	
	bool SelectFirstInteractableChild(GameObject root)
	{
		return SelectFirstInteractableChild(root, transform, childrenSelectableResults);
	}
	
	/// <summary>
	/// Valid means present, active and enabled, under root, interactable, and with navigation not
	/// set to None. A Selectable that navigation cannot reach is therefore never focused.
	/// </summary>
	static bool GoodSelectionTarget(Selectable selectable, Transform root)
	{
		if (selectable && selectable.isActiveAndEnabled && selectable.transform.IsChildOf(root) && selectable.interactable && selectable.navigation.mode != Navigation.Mode.None)
		{
			return true;
		}
		return false;
	}
	
	public static bool GoodSelectionTarget(GameObject obj, Transform root)
	{
		return obj != null && GoodSelectionTarget(obj.GetComponent<Selectable>(), root);
	}
	
	/// <summary>
	/// Order of choice: the remembered lastSelected if allowed and still valid. Next, the first
	/// interactable child of FirstSelectableRoot, falling back to the menu object itself. When
	/// child search is off, FirstSelectableRoot is selected directly.
	/// </summary>
	public void SelectDefault(bool allowLast = true)
	{
		if (allowLast && GoodSelectionTarget(lastSelected, transform))
		{
			EventSystem.current.SetSelectedGameObject(lastSelected.gameObject);
			return;
		}
		
		if (selectFirstInteractableChild)
		{
			if (!SelectFirstInteractableChild(FirstSelectableRoot))
			{
				EventSystem.current.SetSelectedGameObject(gameObject);
			}
		}
		else
		{
			EventSystem.current.SetSelectedGameObject(FirstSelectableRoot);
		}
	}
	
	/// <summary>
	/// With keepFocus, the current selection survives only if it fully qualifies. Without it, any
	/// active, enabled Selectable under this menu is kept, even one that is not interactable.
	/// </summary>
	void SelectDefaultOrCurrent(bool fullyActive=false)
	{
		GameObject currentSelected = EventSystem.current.currentSelectedGameObject;
		if (keepFocus) {
			if (GoodSelectionTarget(currentSelected, transform)) {
				return;
			}
		}
		else {
			Selectable asSelectable = null;
			if (currentSelected != null && currentSelected.transform.IsChildOf(transform) && currentSelected.activeSelf &&
				currentSelected.TryGetComponent<Selectable>(out asSelectable) && asSelectable.enabled) 
			{
				return;
			}
		}
		
		SelectDefault(true);
	}
	
	public void OnPointerClick(PointerEventData eventData)
	{
		if (keepFocus) {
			SelectDefaultOrCurrent();
		}
	}
	
	/// <summary>
	/// Walks up from the selected object. If this menu is the object or one of its ancestors, the
	/// selection is cleared. With no EventSystem, nothing is walked.
	/// </summary>
	void OnDisable()
	{
		// If the current selected object is off, we need to clear it to let another menu pick up when it re-enables
		var es = EventSystem.current;
		var currentSelected = es?.currentSelectedGameObject?.transform;
		bool shouldDeselect = false;
		while (currentSelected != null) {
			if (currentSelected == transform) {
				shouldDeselect = true;
				break;
			}
			currentSelected = currentSelected.parent;
		}
		if (shouldDeselect) {
			EventSystem.current.SetSelectedGameObject(null);
		}
	}
	
	void Update() {
		// Should be keeping, we compare the selected against the last
		// if null or not selected

		if (keepFocus && inputEnabled)
		{
			// Restore focus first, so that the check below sees the selection that will actually
			// stand.
			SelectDefaultOrCurrent();
			
			GameObject currentSelected = EventSystem.current.currentSelectedGameObject;
			// Only valid targets are remembered. A selection that fails GoodSelectionTarget leaves
			// lastSelected unchanged.
			if (lastSelected == null || currentSelected != lastSelected.gameObject) {
				if (currentSelected) {
					Selectable result = currentSelected.GetComponent<Selectable>();
					if (GoodSelectionTarget(result, transform))
					{
						lastSelected = result;
					}
				}
				
			}			
			
		}
	}
	
	public int Group() {
		return group;
	}
	
	[ContextMenu("debug focus")]
	public void TestFocus()
	{
		Debug.Log(" " + EventSystem.current.currentSelectedGameObject?.name, EventSystem.current.currentSelectedGameObject);
	}
	
}
