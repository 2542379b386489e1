// Stand-in for Rewired: players and actions that report no input (no device is attached); controllers and maps as plain data.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
	public enum ControllerType { Keyboard, Mouse, Joystick, Custom }
	public enum AxisRange { Full, Positive, Negative }
	public enum Pole { Positive, Negative }
	public enum InputActionType { Axis, Button }
	public enum ControllerElementType { Axis, Button, CompoundElement }

	public class InputCategory { public int id; public string name, descriptiveName; public bool userAssignable = true; }
	public class InputMapCategory : InputCategory { }
	public class InputActionCategory : InputCategory { }
	public class InputAction
	{
		public int id; public string name, descriptiveName, positiveDescriptiveName, negativeDescriptiveName;
		public InputActionType type; public int categoryId; public bool userAssignable = true;
	}

	public class Controller
	{
		public int id; public string name = "Keyboard"; public ControllerType type;
		public Guid hardwareTypeGuid;
		/// <summary>
		/// Always null here, so no controller offers a gamepad template, whereas Rewired returns
		/// the template for controllers it recognizes.
		/// </summary>
		public T GetTemplate<T>() where T : class, IControllerTemplate => null;
		public bool GetButton(int index) => false;
		public bool GetAnyButton() => false;
	}
	public class Keyboard : Controller { public Keyboard() { type = ControllerType.Keyboard; } }
	public class Joystick : Controller { public Joystick() { type = ControllerType.Joystick; name = "Joystick"; } }
	public class Mouse : Controller
	{
		public Mouse() { type = ControllerType.Mouse; name = "Mouse"; }
		public Vector2 screenPosition { get; set; }
		public Vector2 screenPositionDelta { get; set; }
		public new bool GetButton(int b) => false;
		public bool GetButtonDown(int b) => false;
		public bool GetButtonUp(int b) => false;
		public float GetAxisById(int id) => 0;
		public int axisCount => 2;
		public bool GetAnyButtonDown() => false;
	}
	public interface IControllerTemplate { }
	public interface IGamepadTemplate : IControllerTemplate { void GetElementTargets(ControllerElementTarget target, IList<ControllerTemplateElementTarget> results); }
	public class ControllerTemplateElement { public int id; }
	public struct ControllerElementTarget { public ActionElementMap map; public ControllerElementTarget(ActionElementMap map) { this.map = map; } }
	public struct ControllerTemplateElementTarget { public ControllerTemplateElement element { get; set; } public bool hasTarget => element != null; }

	public class ControllerMap { public Controller controller; public Player player; public int categoryId; public bool enabled = true; public ControllerType controllerType => controller.type; }
	public class ActionElementMap
	{
		public int id, actionId, elementIdentifierId;
		public string elementIdentifierName;
		public ControllerMap controllerMap;
		public Pole axisContribution;
		public ControllerElementType elementType;
		public KeyCode keyCode;
	}
	public class ControllerTemplateActionElementMap { public int actionId, elementIdentifierId; }
	public class ControllerTemplateMap { public IList<ControllerTemplateActionElementMap> ElementMaps = new List<ControllerTemplateActionElementMap>(); }

	public class Player
	{
		public int id; public string name, descriptiveName;
		public bool isPlaying = true;
		public ControllerHelper controllers { get; }
		internal Player(int id) { this.id = id; name = "Player" + id; controllers = new ControllerHelper(this); }

		// No device is attached: every action reports no input.
		public bool GetButton(string action) => false;
		public bool GetButtonDown(string action) => false;
		public bool GetButton(int action) => false;
		public bool GetButtonDown(int action) => false;
		public bool GetButtonUp(int action) => false;
		public bool GetButtonRepeating(int action) => false;
		public bool GetNegativeButtonDown(int action) => false;
		public bool GetNegativeButtonRepeating(int action) => false;
		public bool GetButtonDoublePressDown(int action) => false;
		public bool GetButtonTimedPressDown(int action, float time) => false;
		public bool GetButtonShortPressUp(int action) => false;
		public bool GetButtonLongPressDown(int action) => false;
		public float GetAxis(int action) => 0;
		public Vector2 GetAxis2D(int x, int y) => Vector2.zero;

		public class ControllerHelper
		{
			readonly Player player;
			readonly List<Joystick> joysticks = new List<Joystick>();
			internal ControllerHelper(Player p) { player = p; maps = new MapHelper(p); }
			public MapHelper maps { get; }
			public bool hasMouse => true;
			public Mouse Mouse => ReInput.controllers.Mouse;
			public Keyboard Keyboard => ReInput.controllers.Keyboard;
			public int joystickCount => joysticks.Count;
			public IList<Joystick> Joysticks => joysticks;
			public bool ContainsController(Controller c) => c is Joystick j ? joysticks.Contains(j) : c != null;
			/// <summary>
			/// The removeFromOtherPlayers argument is ignored and only joysticks are tracked;
			/// Rewired would take the joystick away from other players when it is true.
			/// </summary>
			public void AddController(Controller c, bool removeFromOtherPlayers) { if (c is Joystick j && !joysticks.Contains(j)) joysticks.Add(j); }
			/// <summary>
			/// Always the keyboard here, while Rewired reports whichever controller last gave
			/// input.
			/// </summary>
			public Controller GetLastActiveController() => Keyboard;
		}
		public class MapHelper
		{
			readonly Player player;
			readonly Dictionary<string, bool> enabledCategories = new Dictionary<string, bool>();
			internal MapHelper(Player p) { player = p; }
			public void SetMapsEnabled(bool state, int categoryId) => enabledCategories[categoryId.ToString()] = state;
			/// <summary>
			/// Yields no maps at all, whereas Rewired lists the element maps bound to the action on
			/// that controller.
			/// </summary>
			public IEnumerable<ActionElementMap> ElementMapsWithAction(Controller controller, int actionId, bool skipDisabledMaps) { yield break; }
		}
	}

	public static class ReInput
	{
		public static PlayerHelper players { get; } = new PlayerHelper();
		public static ControllerHelper controllers { get; } = new ControllerHelper();
		public static MappingHelper mapping { get; } = new MappingHelper();

		public class PlayerHelper
		{
			readonly Dictionary<int, Player> all = new Dictionary<int, Player>();
			/// <summary>
			/// Any id creates a new player on first request, while Rewired only knows the players
			/// set up in its configuration.
			/// </summary>
			public Player GetPlayer(int id) { if (!all.TryGetValue(id, out var p)) all[id] = p = new Player(id); return p; }
			public Player SystemPlayer => GetPlayer(9999999);
		}
		public class ControllerHelper
		{
			public Mouse Mouse { get; } = new Mouse();
			public Keyboard Keyboard { get; } = new Keyboard();
			public IList<Joystick> Joysticks { get; } = new List<Joystick>();
			public bool IsJoystickAssigned(Joystick j) => false;
			public Controller GetLastActiveController() => Keyboard;
		}
		public class MappingHelper
		{
			public IList<InputAction> Actions { get; } = new List<InputAction>();
			public IList<InputActionCategory> ActionCategories { get; } = new List<InputActionCategory>();
			public IList<InputMapCategory> MapCategories { get; } = new List<InputMapCategory>();
			public InputAction GetAction(string name) { foreach (var a in Actions) if (a.name == name) return a; return null; }
			public IEnumerable<InputAction> ActionsInCategory(int categoryId, bool sort = false) { foreach (var a in Actions) if (a.categoryId == categoryId) yield return a; }
			public ControllerTemplateMap GetControllerTemplateMapInstance(Guid templateGuid, int categoryId, int layoutId) => null;
		}
	}

}

namespace Rewired.Dev
{
	[AttributeUsage(AttributeTargets.Field)] public sealed class ActionIdFieldInfoAttribute : Attribute { public string categoryName; public string friendlyName; }
	[AttributeUsage(AttributeTargets.Field)] public sealed class PlayerIdFieldInfoAttribute : Attribute { public string friendlyName; }
}

namespace Rewired.Integration.UnityUI
{
	public class RewiredStandaloneInputModule : UnityEngine.EventSystems.BaseInputModule
	{
		public bool allowMouseInput { get; set; } = true;
	}
}

namespace Rewired.UI.ControlMapper
{
	public class ControlMapper : MonoBehaviour
	{
		public event Action ScreenClosedEvent;
		public event Action ScreenOpenedEvent;
		public bool isOpen { get; private set; }
		public void Open() { isOpen = true; ScreenOpenedEvent?.Invoke(); }
		public void Close(bool immediate) { isOpen = false; ScreenClosedEvent?.Invoke(); }
	}
}
