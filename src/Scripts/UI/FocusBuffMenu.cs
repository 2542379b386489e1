/*
 * Lets the player pick one of a unit's potential focus buffs and applies it. ShowForUnit returns
 * false without opening when the runner offers none. Otherwise it stores the unit, fills the list
 * and portrait, opens the menu and keeps the runner. UseSelected depends on that stored unit and
 * runner, so ShowForUnit must have succeeded first.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
	[RequireComponent(typeof(SimpleMenu))]
	public class FocusBuffMenu : MonoBehaviour, ISubmitHandler, ICancelHandler
	{
		private SimpleMenu _menu;
		public SimpleMenu menu
		{
			// Fetched lazily; RequireComponent guarantees the component exists.
			get
			{
				if (_menu == null)
				{
					_menu = GetComponent<SimpleMenu>();
				}
				return _menu;
			}
		}

		public DataItemContainer buffList;

		public TMPro.TMP_Text descriptionText;
		public Image portrait;

		private CombatRunner runner;

		internal CombatUnit unit;

		void Start()
		{

		}

		void Update()
		{

		}

		public bool ShowForUnit(CombatRunner runner, CombatUnit unit)
		{
			var list = runner.PotentialFocusBuffs(unit);
			if (list.Count == 0)
				return false;
			this.unit = unit;

			buffList.SetData<StatusEffectConfig>(list, -1);

			// A null unit asks for a portrait with no config and side 0; the portrait is hidden
			// when no sprite comes back.
			var spr = SceneSingleton<ResourceManager>.instance.GetSmallPortrait(unit != null ? unit.config : null, unit != null ? unit.side : 0, false);

			if (spr != null)
			{
				portrait.enabled = true;
				portrait.sprite = spr;
			}
			else
			{
				portrait.enabled = false;
			}

			menu.Open();
			this.runner = runner;
			return true;
		}

		public void OnSelectionChanged()
		{
			// Unlike FocusBuffItem, the description is localized without an expression context.
			// The text shows ??? when nothing is selected or the buff has no description.
			var loc = ((StatusEffectConfig)buffList.SelectedData)?.description;

			if (descriptionText != null)
			{
				if (loc == null)
				{
					descriptionText.text = "???";
				}
				else
				{
					descriptionText.text = loc.GetLocalizedString(null);
				}
			}
		}

		public void UseSelected()
		{
			var data = (StatusEffectConfig)buffList.SelectedData;
			menu.Close();
			// Uses the runner captured by ShowForUnit.
			runner.UseFocusBuf(unit, data);
		}

		public void OnSubmit(BaseEventData _eventData)
		{
			UseSelected();
		}

		public void OnCancel(BaseEventData eventData)
		{
			// Cancel does not close this menu; it only passes on to the pause logic.
			SceneSingleton<CombatUIInteractions>.instance.MaybePauseOnCancel();
		}
	}
}
