/*
 * Handles cancel and menu-input events for the combat bottom panel. Cancel first dismisses an
 * active selection and otherwise defers to MaybePauseOnCancel. Unit hovering is switched on and
 * off with the panel's menu input, and DoPause closes the other-actions popout before pausing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
	public class CombatBottomPanel : MonoBehaviour, ICancelHandler, IMenuEventHandler
	{
		public PauseMenu pauseMenu;
		public PopoutMenu otherActionsMenu;
		SimpleMenu topMenu;

		void Awake()
		{
			topMenu = GetComponent<SimpleMenu>();
		}

		public void DoPause()
		{
			otherActionsMenu.Close(false);
			pauseMenu.Pause();
		}

		public void OnCancel(BaseEventData eventData)
		{
			var instance = SceneSingleton<CombatUIInteractions>.instance;

			if (instance.SelectionActive)
			{
				instance.CancelSelection();
				return;
			}

			instance.MaybePauseOnCancel();
		}

		public void OnMenuEvent(MenuEvent ev)
		{
			var instance = SceneSingleton<CombatUIInteractions>.instance;

			// Event types other than input enabled or disabled are ignored.
			if (ev.type == MenuEvent.Type.InputEnabled)
			{
				instance.SetUnitHoverEnabled(true);
				return;
			}
			if (ev.type == MenuEvent.Type.InputDisabled)
			{
				instance.SetUnitHoverEnabled(false);
				return;
			}
		}
	}
}
