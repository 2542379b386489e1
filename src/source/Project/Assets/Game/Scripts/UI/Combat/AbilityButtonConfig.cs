/*
 * Maps ability categories to outline colors through an asset-configured table. It also resolves
 * each ability's icon sprite through the scene's ResourceManager, using a chain of fallbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace NorviVan.UI
{
	[CreateAssetMenu(fileName = "AbilityButtonConfig", menuName = "NorviVan/AbilityButtonConfig", order = 0)]
	public class AbilityButtonConfig : ScriptableObject
	{
		[Serializable]
		public struct OutlineConfig
		{
			public CombatAbility.Type type;
			public Color color;
		}

		public OutlineConfig[] abilityOutlines;

		public Color GetCategoryColor(CombatAbility ability)
		{
			foreach(var item in abilityOutlines)
			{
				if(item.type == ability.type)
					return item.color;
			}
			// A type missing from the table gets the first entry's color, so abilityOutlines must
			// hold at least one entry.
			return abilityOutlines[0].color;
		}

		/// <summary>
		/// Per-type sprite names used when no sprite can be found from the ability's own icon or
		/// id.
		/// </summary>
		static Dictionary<CombatAbility.Type, string> FallbackIcons = new Dictionary<CombatAbility.Type, string>
				{
					{ CombatAbility.Type.Attack, "attack" },
					{ CombatAbility.Type.Buff, "buff" },
					{ CombatAbility.Type.Debuff, "debuff" },
					{ CombatAbility.Type.Heal, "heal" },
					{ CombatAbility.Type.Other, "misc" },
				};
		
		/// <summary>
		/// Lookup order: the ability's explicit icon name, searched in the icon folder. Otherwise a
		/// sprite named by the id, retried without a leading "cw." (an id "cw.slash" then tries
		/// "slash"). Next comes the per-type fallback name, and last "misc". Returns null at once
		/// when the scene has no ResourceManager.
		/// </summary>
		public static Sprite GetAbilitySprite(CombatAbility ability)
		{
			var iconManager = SceneSingleton<ResourceManager>.instance;
			if(iconManager == null)
				return null;

			Sprite sprite = null;

			if(ability.icon != null)
				sprite = iconManager.GetSprite(ability.icon, "Assets/Sprites/CombatUI/ability_icons");
			else
			{
				sprite = iconManager.GetSprite("Assets/Sprites/CombatUI/ability_icons/" + ability.id);

				var prefix = "cw.";
				if(sprite == null && ability.id.StartsWith(prefix))
				{
					sprite = iconManager.GetSprite("Assets/Sprites/CombatUI/ability_icons/" + ability.id.Substring(prefix.Length));
				}
			}
			
			if(sprite != null)
				return sprite;

			var fallback = FallbackIcons.GetValueOrDefault(ability.type);
			if(fallback != null)
			{
				sprite = iconManager.GetSprite("Assets/Sprites/CombatUI/ability_icons/" + fallback);
				if(sprite != null)
					return sprite;
			}
			
			return iconManager.GetSprite("Assets/Sprites/CombatUI/ability_icons/misc");
		}
	}
}
