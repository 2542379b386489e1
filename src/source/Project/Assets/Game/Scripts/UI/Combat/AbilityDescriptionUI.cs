/*
 * Renders an ability tooltip: the name, a header line of rich-text icons for amount, delay, focus
 * cost and targeting, then the localized description, plus the icon, the color accent and an
 * optional upgrade button. SetData unpacks AbilityDescriptionUIData, stores the combat runner and
 * builds a preview CombatUnit from the character and/or unit config. It then calls SetFromHidden
 * or SetFromAbility. Both display methods read the runner, so it must be set first. Expressions
 * are evaluated in the runner's context with a PREVIEW flag. A reused AbilityInvocation carries
 * the user and ability through a preview event whose listeners may change the ability that is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using UnityEngine.Events;

namespace NorviVan.UI
{
	/// <summary>
	/// Input for one tooltip. hidden selects the "???" display, and a non-null pc enables the
	/// upgrade section.
	/// </summary>
	public class AbilityDescriptionUIData
	{
		public CombatAbility ability;
		public PlayerCharacter pc;
		public CombatUnitConfig unitConfig;
		public CombatRunner combat;
		public bool upgradable;
		public bool hidden;
	}
	
	public class AbilityDescriptionUI : DataItemDisplayBase<AbilityDescriptionUIData>
	{
		public TMP_Text nameField;
		public TMP_Text descriptionField;
		public AbilityButton iconButton;
		public Button upgradeButton;
		public TMP_Text upgradeCost;
		
		public AbilityButtonConfig iconConfig;

		private CombatAbility ability;
		public AbilityInvocation tempInvocation;
		public UnityEngine.Localization.LocalizedString upgradeText;
		
		/// <summary>
		/// Checked in order, and the first entry whose non-null fields all match wins. Entries that
		/// set targetingType must therefore come before ones that set only targets. For example, a
		/// Friendly ability with TargetHorizontal reaches "friendly column" before the generic
		/// "Target friendly". Each description also becomes the link id in the header text.
		/// </summary>
		private readonly TargetingDescription[] TARGETING_INFO = {
			new TargetingDescription {
				targets = AllowedTargets.Enemy,
				targetingType = TargetingType.All,
				icon = "text_icon_target_enemy_all",
				description = "Target all enemies"
			},
			new TargetingDescription {
				targets = AllowedTargets.Enemy,
				targetingType = TargetingType.Random,
				icon = "text_icon_target_enemy",
				description = "Target random enemy"
			},
			new TargetingDescription {
				targets = AllowedTargets.Enemy,
				targetingType = TargetingType.Multiple,
				icon = "text_icon_target_enemy",
				description = "Target enemy"
			},
			new TargetingDescription {
				targets = AllowedTargets.EnemyFrontRow,
				targetingType = TargetingType.Multiple,
				icon = "text_icon_target_first_row_single",
				description = "Target single enemy in front row"
			},
			new TargetingDescription {
				targets = AllowedTargets.EnemyFrontRow,
				targetingType = TargetingType.Random,
				icon = "text_icon_target_first_row_single",
				description = "Target random enemy in front row"
			},
			new TargetingDescription {
				targets = AllowedTargets.EnemyFrontRow,
				targetingType = TargetingType.All,
				icon = "text_icon_target_first_row_single",
				description = "Target all enemies in front row"
			},
			new TargetingDescription {
				targets = AllowedTargets.EnemyBackRow,
				targetingType = TargetingType.Multiple,
				icon = "text_icon_target_back_row",
				description = "Target single enemy in back row"
			},
			new TargetingDescription {
				targets = AllowedTargets.EnemyBackRow,
				targetingType = TargetingType.Random,
				icon = "text_icon_target_back_row",
				description = "Target random enemy in back row"
			},
			new TargetingDescription {
				targets = AllowedTargets.EnemyBackRow,
				targetingType = TargetingType.All,
				icon = "text_icon_target_back_row_all",
				description = "Target all enemies in back row"
			},
			new TargetingDescription {
				targets = AllowedTargets.Enemy,
				targetingType = TargetingType.TargetVertical,
				icon = "text_icon_target_enemy_row",
				description = "Target enemy row"
			},
			new TargetingDescription {
				targets = AllowedTargets.Enemy,
				targetingType = TargetingType.TargetHorizontal,
				icon = "text_icon_target_column",
				description = "Target enemy column"
			},
			new TargetingDescription {
				targets = AllowedTargets.Enemy,
				targetingType = TargetingType.TargetAndBehind,
				icon = "text_icon_target_column",
				description = "Target enemy and enemies behind them"
			},
			new TargetingDescription {
				targets = AllowedTargets.Friendly,
				targetingType = TargetingType.All,
				icon = "text_icon_target_friendly_all",
				description = "Target all friendly"
			},
			new TargetingDescription {
				targets = AllowedTargets.Friendly,
				targetingType = TargetingType.TargetHorizontal,
				icon = "text_icon_target_friendly_column",
				description = "Target friendly column"
			},
			new TargetingDescription {
				targets = AllowedTargets.Friendly,
				icon = "text_icon_target_friendly",
				description = "Target friendly"
			},
			new TargetingDescription {
				targets = AllowedTargets.Allies,
				targetingType = TargetingType.Multiple,
				icon = "text_icon_target_allies",
				description = "Target an ally"
			},
			new TargetingDescription {
				targets = AllowedTargets.Allies,
				targetingType = TargetingType.All,
				icon = "text_icon_target_all_allies",
				description = "Target all allies"
			},
			new TargetingDescription {
				targets = AllowedTargets.InFront,
				icon = "text_icon_target_enemy_infront",
				description = "Target enemy directly in front"
			},
			new TargetingDescription {
				targets = AllowedTargets.InFrontFriendly,
				icon = "text_icon_target_friendly_infront",
				description = "Target ally in front"
			},
			new TargetingDescription {
				targets = AllowedTargets.Self,
				targetingType = TargetingType.Target4Sides,
				icon = "text_icon_target_sidebyside",
				description = "Target allies next to you"
			},
			new TargetingDescription {
				targets = AllowedTargets.Self,
				icon = "text_icon_target_self",
				description = "Target self"
			},
			new TargetingDescription {
				targets = AllowedTargets.All,
				targetingType = TargetingType.All,
				icon = "text_icon_target_all_all",
				description = "Target everyone"
			},
			new TargetingDescription {
				targets = AllowedTargets.All,
				targetingType = TargetingType.Random,
				icon = "text_icon_target_all_single",
				description = "Target random"
			},
			new TargetingDescription {
				targets = AllowedTargets.All,
				icon = "text_icon_target_all_single",
				description = "Target anyone"
			},
		};

		/// <summary>
		/// Builds a fresh preview unit from the combat config found by the character's combatID and
		/// fills it from the character. It also keeps pc for the upgrade logic. A null pc leaves
		/// the previous user and pc in place.
		/// </summary>
		public void SetCurrentUser(PlayerCharacter pc)
		{
			if(pc == null)
				return;

			var unitConfig = SingletonTemplate<GameData>.instance.combatData.units.ItemById(pc.combatID);

			currentUser = new CombatUnit();
			currentUser.config = unitConfig;
			CombatSetup.UpdateCombatUnitFromPC(currentUser, pc);
			this.pc = pc;
		}

		/// <summary>
		/// Replaces the preview unit with one built from the config alone. The stats come from
		/// config.stats.Copy() when present; otherwise the unit keeps its default stats. The pc
		/// field is left untouched.
		/// </summary>
		public void SetUnitConfig(CombatUnitConfig config)
		{
			if(config == null)
				return;
			
			currentUser = new CombatUnit();
			currentUser.config = config;
			var stats = config.stats?.Copy();
			if(stats != null)
				currentUser.stats = stats;
		}

		public void SetCurrentUser(CombatUnit user)
		{
			currentUser = user;
		}

		private CombatUnit currentUser;
		private PlayerCharacter pc;
		private CombatRunner runner;

		public void SetupFromCombat(CombatRunner runner)
		{
			this.runner = runner;
		}

		private TargetingDescription getTargetDescription(CombatAbility ability)
		{
			foreach(var item in TARGETING_INFO)
			{
				if(item.Matches(ability))
					return item;
			}
			return null;
		}

		/// <summary>
		/// Requires runner to be set, through SetupFromCombat or SetData, before it is called. The
		/// invocation is created once and then reused, being re-pointed at the current user and
		/// ability on each call.
		/// </summary>
		public void SetFromAbility(CombatAbility ability, ObserverEngine events = null)
		{
			this.ability = ability;
			
			nameField.text = ability.LocalizedName;

			var text = new StringBuilder();

			if(tempInvocation == null)
				tempInvocation = new AbilityInvocation(ability, currentUser);
			else
			{
				tempInvocation.user = currentUser;
				tempInvocation.SetAbility(ability);
			}
			var context = runner.ExpressionContext(tempInvocation, true);
			// PREVIEW = 1 lets ability expressions tell that they are being evaluated for display.
			context.SetVar("PREVIEW", 1);
			var ev = new AbilityDescriptionPreviewEvent(tempInvocation);
			// The amount is taken before the event is sent, so initialAmount reflects the original
			// formula even if listeners replace the invocation's ability.
			var baseAmount = tempInvocation.ability.amount;
			events?.SendEvent(null, ev);
			
			ev.initialAmount = baseAmount.EvalIntRange(context, new Expression.IntRange()).Max(0);
			ev.amountFormula = ability.GetPreviewAmountFormula(context);
			
			// From here on the display uses whatever ability the preview listeners left on the
			// invocation.
			ability = tempInvocation.ability;

			var data = runner.data;
			descriptionField.GetComponent<GameTextHint>().amountChanges = ev;
			
			// BAD_RANGE is passed in and compared afterwards as a sentinel. When evaluation yields
			// it, the whole amount section is skipped. Negative estimates are clamped to 0.
			var totalEstimate = tempInvocation.ability.amount.EvalIntRange(context, Expression.IntRange.BAD_RANGE);
			if(!totalEstimate.Equals(Expression.IntRange.BAD_RANGE))
			{
				totalEstimate = totalEstimate.Max(0);
				// amount
				bool isAmount = false;
				// Attacks always get the damage icon. Other types get the utility icon only when
				// IsNumber(1) does not hold for the estimate. Otherwise no amount is shown.
				if(ability.type == CombatAbility.Type.Attack)
				{
					text.Append($"<link=\"amount/Damage\"><sprite name=\"text_icon_attack\"> ");
					isAmount = true;
				}
				else if(!totalEstimate.IsNumber(1))
				{
					text.Append($"<link=\"amount/Effect amount\"><sprite name=\"text_icon_utility\">");
					isAmount = true;
				}
				
				if(isAmount)
				{
					// -1 is the fallback when repeat cannot be evaluated, and it prints "Nx". A
					// repeat of 0 or 1 adds no prefix, while a repeat of 3 prefixes "3x" to the
					// amount.
					var repeat = ability.repeat.Int(context, -1);
					if(repeat > 1)
						text.Append($"{repeat}x");
					else if(repeat < 0)
						text.Append($"Nx");

					text.Append(totalEstimate.DisplayString());
					text.Append("</link> ");
				}
			}
			
			int delay = (int)ability.delay.Int(context, -123);
			int delayAfter = (int)ability.delayAfter.Int(context, -123);
			if(delay >= -123 && delayAfter >= -123)
			{
				(delay, delayAfter) = runner.CalculateDelays(currentUser, delay, delayAfter, tempInvocation.ability);
				
				// Format choice: delay 0 shows only delayAfter, and delayAfter 0 shows delay with
				// "*". A negative delayAfter shows total/delay, so delay 3 with delayAfter -1
				// prints "2/3". Otherwise delay 3 with delayAfter 1 prints "3+1".
				if(delay == 0)
					text.Append($"<link=\"raw/Delay until next turn\"><sprite name=\"text_icon_timer\">{delayAfter}</link> ");
				// ReSharper disable once ConvertIfStatementToNullCoalescingExpression
				else if(delayAfter == 0)
					text.Append($"<link=\"raw/Delay before ability activates\"><sprite name=\"text_icon_timer\">{delay}*</link> ");
				else if(delayAfter < 0) // Show negatives correctly
					text.Append($"<link=\"raw/Delay until next turn / delay until ability activation\"><sprite name=\"text_icon_timer\">{delay + delayAfter}/{delay}</link> ");
				else
					text.Append($"<link=\"raw/Delay before activation + delay until next turn\"><sprite name=\"text_icon_timer\">{delay}+{delayAfter}</link> ");
			}
			
			var focusCost = tempInvocation.EstimateFocus(context, data);

			// The focus icon appears only for a positive estimated cost. A cost of zero or below
			// adds nothing.
			bool focusValid = focusCost > 0;
			
			if(focusValid)
				text.Append($"<link=\"raw/Focus\"><sprite name=\"text_icon_focus\">{focusCost}</link> ");
			
			// Interpret Targets
			
			var target = getTargetDescription(ability);

			// An ability that matches no table entry gets no targeting icon at all.
			if(target != null)
			{
				text.Append($"<link=\"raw/{target.description}\"><sprite name=\"{target.icon}\">");
				if(ability.targetingType == TargetingType.Random)
					text.Append("?");

				// -1 is the fallback when targetAmount cannot be evaluated, and it prints "N". The
				// count is omitted for All targeting and for exactly one target. Random targeting
				// of 2 prints the icon followed by "?2".
				var targetAmountRange = ability.targetAmount.Int(context, -1);
				
				if(ability.targetingType != TargetingType.All && targetAmountRange != 1)
				{
					if(targetAmountRange < 0)
						text.Append("N");
					else
						text.Append(targetAmountRange);
				}

				text.Append($"</link> ");
			}

			// The newline separates the icon header from the description, even when the header is
			// empty.
			text.Append("\n");

			if(ability.description != null)
				text.Append(ability.description.GetLocalizedString(context));
			
			descriptionField.text = text.ToString();

			if(iconButton)
			{
				iconButton.SetIcon(AbilityButtonConfig.GetAbilitySprite(ability));
				iconButton.SetColorAccent(iconConfig.GetCategoryColor(ability));
			}

			var bonusWidth = 0f;
			// The upgrade section needs the button, a character set through
			// SetCurrentUser(PlayerCharacter) and data from SetData. Without any of these, the
			// button is hidden.
			if(upgradeButton && pc != null && this.data != null)
			{
				var upgradable = Data.ability.upgrades != null && Data.ability.upgrades.Length > 0;

				var inspiration = pc.stats.GetStatValue("FREE_INSP");
				var upgradeCostInt = pc.AbilityUpgradeCost();

				var pending = pc.pendingUpgradableAbilities.Contains(Data.ability.id);
				// An ability already pending an upgrade can be upgraded whatever inspiration is
				// free, and its shown cost drops to 0.
				var canUpgrade = pending || inspiration >= upgradeCostInt;
				
				upgradeButton.interactable = canUpgrade;
				// The button is shown when upgrades exist and either the upgrade is possible or
				// some inspiration is free. With cost 3 and inspiration 1 it is visible but not
				// interactable. With inspiration 0 and nothing pending it is hidden.
				upgradable = upgradable && (canUpgrade || inspiration > 0);
				upgradeButton.gameObject.SetActive(upgradable);
				
				if(upgradable)
				{
					var subtractCost = pending ? upgradeCostInt : 0;
					upgradeCost.text = (upgradeCostInt - subtractCost).ToString();
					// The name's right margin (margin.z) gets 50 while the button is shown and 0
					// otherwise, which also resets a previous value.
					bonusWidth = 50;
				}
			}
			else if(upgradeButton)
			{
				upgradeButton.gameObject.SetActive(false);
			}

			var margin = nameField.margin;
			margin.z = bonusWidth;
			nameField.margin = margin;
		}

		/// <summary>
		/// Shows the ability as unknown: the name is "???", the description is empty and there is
		/// no hint data. The real icon and category color are still shown. The upgrade button is
		/// always hidden and the name margin is reset. Like SetFromAbility, it dereferences runner.
		/// </summary>
		public void SetFromHidden(CombatAbility ability, ObserverEngine events = null)
		{
			this.ability = ability;
			
			nameField.text = "???";

			var text = new StringBuilder();

			var data = runner.data;
			
			descriptionField.GetComponent<GameTextHint>().amountChanges = null;
			
			descriptionField.text = text.ToString();

			if(iconButton)
			{
				iconButton.SetIcon(AbilityButtonConfig.GetAbilitySprite(ability));
				iconButton.SetColorAccent(iconConfig.GetCategoryColor(ability));
			}

			var bonusWidth = 0f;

			if(upgradeButton)
			{
				upgradeButton.gameObject.SetActive(false);
			}

			var margin = nameField.margin;
			margin.z = bonusWidth;
			nameField.margin = margin;
		}

		/// <summary>
		/// Order matters: runner is set before the display methods, which read it. A non-null
		/// unitConfig replaces the unit built from pc, but pc stays stored for the upgrade logic.
		/// </summary>
		public override void SetData(object newData)
		{
			base.SetData(newData);

			runner = Data.combat;
			SetCurrentUser(Data.pc);
			SetUnitConfig(Data.unitConfig);
			if(Data.hidden)
				SetFromHidden(Data.ability);
			else
				SetFromAbility(Data.ability);
		}

		/// <summary>
		/// A null targets or targetingType matches any value of that field on the ability.
		/// </summary>
		private class TargetingDescription
		{
			public AllowedTargets? targets;
			public TargetingType? targetingType;
			public string icon;
			public string description;

			public bool Matches(CombatAbility ability)
			{
				if(targets.HasValue && ability.targets != targets.GetValueOrDefault())
					return false;
				if(targetingType.HasValue && ability.targetingType != targetingType.GetValueOrDefault())
					return false;
				
				return true;
			}
		}
	}
}
