/*
 * A list entry for one combat ability. SetData fills in the category color, the icon and the
 * localized label. Use stops any ability preview, performs the ability through
 * CombatUIInteractions and closes the other-actions menu of AbilitySelection. Pointer hover and UI
 * selection both start AbilitySelection's hover preview for this ability. Pointer exit, deselect
 * and disable all clear the preview.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
	public class AbilityListButton : DataItemDisplayBase<CombatAbility>, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		//// UI ELEMENTS

		public Image typeColorMarker;
		public Image icon;
		
		public AbilityButtonConfig buttonConfig;

		public TMP_Text label;

		public void Awake()
		{
		}
		
		public void SetColorAccent(Color color)
		{
			typeColorMarker.color = color;
		}

		public void SetIcon(Sprite sprite)
		{
			icon.sprite = sprite;
		} 

		public override void SetData(object data)
		{
			base.SetData(data);
			var ability = Data;
			
			// Colors come from the assigned config. Icons come from the static lookup, which needs
			// a ResourceManager in the scene.
			SetColorAccent(buttonConfig.GetCategoryColor(ability));
			SetIcon(AbilityButtonConfig.GetAbilitySprite(ability));
			label.text = ability.LocalizedName;
		}

		public void Use()
		{
			var sickets = SceneSingleton<CombatUIInteractions>.instance;
			// The preview stop is sent before the ability is performed, so a running hover preview
			// does not outlive the action.
			sickets.events.SendEvent<AbilityPreviewStop>(null, null);
			sickets.PerformAbility(Data);
			SceneSingleton<AbilitySelection>.instance.otherActionsMenu.Close();
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			// Hover starts only while the cursor is visible and actually moving. An entry that
			// appears under a still pointer, or any pointer event while the cursor is hidden,
			// starts no preview.
			if(!Cursor.visible || !eventData.IsPointerMoving())
				return;
			
			SceneSingleton<AbilitySelection>.instance.HoverAbility(Data);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			SceneSingleton<AbilitySelection>.instance.HoverLeaveAbility(null);
		}
		
		public void OnSelect(BaseEventData eventData)
		{
			SceneSingleton<AbilitySelection>.instance.HoverAbility(Data);
		}

		public void OnDeselect(BaseEventData eventData)
		{
			SceneSingleton<AbilitySelection>.instance.HoverLeaveAbility(null);
		}

		private void OnDisable()
		{
			// Unlike the other handlers, this one skips the call when no AbilitySelection instance
			// is found.
			SceneSingleton<AbilitySelection>.instance?.HoverLeaveAbility(null);
		}
	}
}
