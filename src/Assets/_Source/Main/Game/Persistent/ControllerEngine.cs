/*
 * Tracks, for each player slot, whether input is coming from mouse and keyboard or from a gamepad,
 * using Rewired's last active controller, and broadcasts changes through ObserverEngineScene. Each
 * frame, Update polls player 0. If that player has no joystick, the poll gives it one once a
 * button on that joystick is pressed. It also shows the cursor when the mouse moves or clicks, and
 * raises a controller-changed event when the active controller differs from the one stored on the
 * last poll. Update also sends a button-style event whenever the outline style flips, and hides
 * the cursor after a timeout that is shorter while a gamepad is active. OnEnable must run before
 * Update, because it allocates the per-player arrays that every poll indexes.
 */
using System;
using UnityEngine;
using Rewired;


namespace NorviVan
{
	public class ControllerEngine : PersistentSingleton<ControllerEngine>
	{
		public enum CONTROL_TYPE
		{
			UNDETERMINED,
			MOUSE_AND_KEYBOARD,
			GAMEPAD,
		}

		public enum GAMEPAD_TYPE
		{
			XBOX,
			PS4,
			SWITCH,
			SWITCH_LEFT_JOYCON_ONLY,
			SWITCH_RIGHT_JOYCON_ONLY,
			OTHER,
		}

		public class ControllerChangedEvent
		{
			public CONTROL_TYPE newControlType;
			public GAMEPAD_TYPE newGamepadType;
			public int playerNum;
			public ControllerChangedEvent(int _playerNum, CONTROL_TYPE _controlType, GAMEPAD_TYPE _gamepadType)
			{
				this.playerNum = _playerNum;
				this.newControlType = _controlType;
				this.newGamepadType = _gamepadType;
			}
		}

		[Serializable]
		public class ButtonStyleChanagedEvent {
			public bool showOutline;
		}


		/// <summary>
		/// Every per-player array is sized by this, so valid pnum values run from 0 to
		/// MAX_PLAYER_AMOUNT - 1.
		/// </summary>
		public const int MAX_PLAYER_AMOUNT = 1;
		public const bool automaticallyAssignControllerIfNone = true;
		public CONTROL_TYPE[] activeControllerType { get; private set; }
		public GAMEPAD_TYPE[] activeGamepadType { get; private set; }
		private bool[] hadInterestingKeyboardPress;
		/// <summary>
		/// Holds the controller seen on the previous poll for each slot, so a
		/// ControllerChangedEvent fires only when the controller actually switches, not every
		/// frame.
		/// </summary>
		private Controller[] lastController;
		public Player[] players;
		public bool dontHideMouse;
		public readonly static Guid CUSTOM_TOUCH_CONTROLLER_GUID = new Guid("961d6c21-9b49-43e8-ad29-ee158b31b67a");

		/// <summary>
		/// Seconds without mouse activity before the cursor hides while the active type is anything
		/// other than GAMEPAD; CONTROLLER_MOUSE_TIMEOUT applies while a gamepad is active.
		/// </summary>
		const float KEYBOARD_MOUSE_TIMEOUT = 15f;
		const float CONTROLLER_MOUSE_TIMEOUT = 8f;

		/// <summary>
		/// Counts unscaled seconds, so it keeps running even when the time scale is zero.
		/// </summary>
		float timeSinceLastMouseActivity = 0;

		/// <summary>
		/// Starts false, so if the style is true on the first frame, an event is sent on that
		/// frame.
		/// </summary>
		bool lastButtonOutlineStyle;

		void OnEnable()
		{
			activeControllerType = new CONTROL_TYPE[MAX_PLAYER_AMOUNT];
			activeGamepadType = new GAMEPAD_TYPE[MAX_PLAYER_AMOUNT];
			players = new Player[MAX_PLAYER_AMOUNT];
			lastController = new Controller[MAX_PLAYER_AMOUNT];
			hadInterestingKeyboardPress = new bool[MAX_PLAYER_AMOUNT];
			// lastController entries start null, so the first poll that finds any controller
			// raises a change event.
			for (int num = 0; num < activeControllerType.Length; num++)
			{
				activeControllerType[num] = CONTROL_TYPE.UNDETERMINED;
				activeGamepadType[num] = GAMEPAD_TYPE.OTHER;
				players[num] = ReInput.players.GetPlayer(num);
				hadInterestingKeyboardPress[num] = false;
			}
		}

		void Start()
		{

		}

		void Update()
		{
			PollForControllerChange(0);

			timeSinceLastMouseActivity += Time.unscaledDeltaTime;

			bool buttonOutlineStyle = UseGamepadKeyboardOutlineStyle;
			if (buttonOutlineStyle != lastButtonOutlineStyle) {
				lastButtonOutlineStyle = buttonOutlineStyle;
				ObserverEngineScene.SendEvent(this, new ButtonStyleChanagedEvent() { showOutline = lastButtonOutlineStyle });
			}

			// Example: with a gamepad active, the cursor hides after 8 seconds without mouse
			// input; with keyboard or an undetermined type, it hides after 15 seconds.
			if (Cursor.visible && !dontHideMouse) {
				if (activeControllerType[0] == CONTROL_TYPE.GAMEPAD) {
					if (timeSinceLastMouseActivity > CONTROLLER_MOUSE_TIMEOUT) {
						Cursor.visible = false;
					}
				} else {
					if (timeSinceLastMouseActivity > KEYBOARD_MOUSE_TIMEOUT) {
						Cursor.visible = false;
					}
				}
			}
		}

		public bool ShowMouseHints() {
			return Profile.GetSettings().UseMouseOnlyMode;
		}



		private GAMEPAD_TYPE GetDefaultGamepadType()
		{
			return GAMEPAD_TYPE.OTHER;
		}

		private CONTROL_TYPE GetControllerType(Controller controller)
		{
			if (controller == null) return CONTROL_TYPE.UNDETERMINED;
			if (controller.type == ControllerType.Keyboard || controller.type == ControllerType.Mouse) return CONTROL_TYPE.MOUSE_AND_KEYBOARD;
			else if (controller.type == ControllerType.Joystick) return CONTROL_TYPE.GAMEPAD;
			else return CONTROL_TYPE.UNDETERMINED;
		}
		public void PollForControllerChange(int pnum)
		{
			var player = players[pnum];

			//	if player has joystick count 0

			if (player.controllers.joystickCount == 0 && ReInput.controllers.Joysticks.Count > 0) {
				if (AssignFreeController(pnum)) {
					Cursor.visible = false;
					AssignNewControlType(pnum, CONTROL_TYPE.GAMEPAD);
				}
			}
            if (player.controllers.hasMouse && !IsMouseTouchscreen(null)) {

                var mouse = player.controllers.Mouse;
                // A click or a screen-position change over 1 counts as activity; it shows the
                // cursor and restarts the hide timer.
                if (mouse.GetAnyButton() || mouse.screenPositionDelta.magnitude > 1f) {
                    Cursor.visible = true;
                    timeSinceLastMouseActivity = 0;
                }
            }

			var controller = GetController(player, pnum);
			if (controller != lastController[pnum])
			{
				lastController[pnum] = controller;
				AssignNewControlType(pnum, GetControllerType(controller));
			}
		}

		public static bool IsMouseTouchscreen(Player player) {
			return false;
		}

		public static Controller GetFallbackController(Player player, bool preferKeyboard = false) {
			if (preferKeyboard) {
				return player.controllers.Keyboard;
			} else {
				if (player.controllers.joystickCount > 0) {
					return player.controllers.Joysticks[0];
				}
				return player.controllers.Keyboard;
			}
		}

		/// <summary>
		/// Starts from the player's last active controller, or the fallback if there is none. A
		/// custom touch controller is swapped for the keyboard because IsMouseTouchscreen returns
		/// false. If mouseToKeyboard is set, a mouse result is also reported as the keyboard.
		/// </summary>
		public Controller GetController(Player player, int num, bool mouseToKeyboard = false)
		{
			Controller result = null;
			result = player.controllers.GetLastActiveController();
			if (result == null) {
				result = GetFallbackController(player);
			}
			if (result != null && result.type == ControllerType.Custom && result.hardwareTypeGuid == CUSTOM_TOUCH_CONTROLLER_GUID && !IsMouseTouchscreen(player)) {
				result = GetFallbackController(player, preferKeyboard:true);
			}
			if (mouseToKeyboard && result != null && result.type == ControllerType.Mouse && !IsMouseTouchscreen(player)) {
				result = player.controllers.Keyboard;
			}
			return result;
		}

		public Controller GetController(int player, bool mouseToKeyboard = false)
		{
			return GetController(ReInput.players.GetPlayer(player), player, mouseToKeyboard);
		}

		/// <summary>
		/// The gamepad type is reset only when switching to GAMEPAD; for other types, the event
		/// carries the slot's previous gamepad type.
		/// </summary>
		public void AssignNewControlType(int pnum, CONTROL_TYPE newControlType)
		{
			if (newControlType == CONTROL_TYPE.GAMEPAD) Cursor.visible = false;
			activeControllerType[pnum] = newControlType;
			if (newControlType == CONTROL_TYPE.GAMEPAD) activeGamepadType[pnum] = GetDefaultGamepadType();
			ControllerChangedEvent testEvent = new ControllerChangedEvent(pnum, activeControllerType[pnum], activeGamepadType[pnum]);
            ObserverEngineScene.SendEvent(this, testEvent);
		}

		/// <summary>
		/// Returns true for the first joystick with a pressed button that is either unassigned, in
		/// which case it is added to this player, or already owned by this player. Returns false if
		/// no joystick has a button down.
		/// </summary>
		public bool AssignFreeController(int pnum)
		{
			foreach (Joystick joystickFree in ReInput.controllers.Joysticks)
			{
				if (joystickFree.GetAnyButton())
				{
					//	If controller is not assigned to any player , assign it
					if (!ReInput.controllers.IsJoystickAssigned(joystickFree))
					{
						ReInput.players.GetPlayer(pnum).controllers.AddController(joystickFree, true);
						return true;
					}
					//	Else if player already has controller of that type, allow it
					else if (players[pnum] != null && players[pnum].controllers.ContainsController(joystickFree))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Mouse and Custom (touch) controllers map to MouseOnly; any other controller, or none at
		/// all, maps to KeyboardOrController.
		/// </summary>
		public Settings.InputMode ActiveInputMode(int player) {
			var controller = GetController(player);
			if (controller != null) {
				if (controller.type == ControllerType.Mouse || controller.type == ControllerType.Custom) {
					return Settings.InputMode.MouseOnly;
				} else {
					return Settings.InputMode.KeyboardOrController;
				}
			} else {
				return Settings.InputMode.KeyboardOrController;
			}
		}

		public bool UseGamepadKeyboardOutlineStyle {
			get {
				// Reads Rewired's global last active controller across all players, not the
				// per-player lastController array that this local variable shadows.
				var lastController = ReInput.controllers.GetLastActiveController();
				if (lastController != null && (lastController.type == ControllerType.Mouse || lastController.type == ControllerType.Custom)) {
					return false;
				} else {
					return true;
				}
			}
		}

		public bool TouschscreenModeActive() {
			// IsMouseTouchscreen always returns false here, so this method returns false whatever
			// the settings hold.
			return Profile.GetSettings().EffectiveInputMode != 0 && IsMouseTouchscreen(null);
		}
	}
}
