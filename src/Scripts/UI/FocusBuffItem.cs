/*
 * A list entry for a focus buff status effect that fills in its name, icon and a description
 * evaluated against the combat expression context.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
	class FocusBuffItem : DataItemDisplayBase<StatusEffectConfig>
	{

		public TMPro.TMP_Text nameText;
		public TMPro.TMP_Text descriptionText;
		public Image icon;

		public Sprite defaultIcon;

		public override void SetData(object data)
		{
			base.SetData(data);

			nameText.text = this.data.Name;

			var runner = SceneSingleton<CombatUIInteractions>.instance.runner;

			// The description can refer to c, statusConfig and, inside a FocusBuffMenu that has a
			// unit, TARGET and effectTarget.
			var con = runner.ExpressionContext((AbilityInvocation)null, true);
			con.SetVar("c", Data.constants);
			con.SetVar("statusConfig", Data);

			// The true argument also searches inactive parents.
			var menu = GetComponentInParent<FocusBuffMenu>(true);

			if (menu != null)
			{
				if (menu.unit != null)
				{
					con.SetVar("TARGET", menu.unit);
					con.SetVar("effectTarget", menu.unit);
				}
			}

			descriptionText.text = this.data.description?.GetLocalizedString(con);

			var spr = SceneSingleton<ResourceManager>.instance.GetSprite(this.data.bigIcon);

			// Falls back to defaultIcon when the resource manager returns no sprite.
			icon.sprite = spr != null ? spr : defaultIcon;
		}
	}
}
