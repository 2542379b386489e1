/*
 * Shows one party slot as a portrait, a health bar and tooltip text taken from a PlayerCharacter.
 * Drag events go to the parent TeamRoleTab and keyboard moves are sent up as MoveSelectedObjEvent.
 * Cancel first closes an open tooltip and otherwise passes to the parent. The Moving flag toggles
 * the outline and turns the tooltip off while the slot is being moved.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
	class PartyRoleButton : DataItemDisplayBase<PlayerCharacter>, IMoveHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, ICancelHandler
	{
		public Image portrait;
		[SerializeField] private Image outline2;
		private bool moving;
		public void UpdateFromCharacter(PlayerCharacter unit)
		{
			// A null unit leaves an empty slot: no portrait or health bar and an empty tooltip.
			if (unit == null)
			{
				portrait.enabled = false;
				if (healthbar != null)
				{
					healthbar.enabled = false;
				}
				tooltip.TooltipDesc = "";
				return;
			}

			portrait.enabled = true;
			CombatUnitConfig cuc = SingletonTemplate<GameData>.instance.combatData.units.ItemById(unit.combatID);
			if (cuc != null)
			{
				portrait.sprite = SceneSingleton<ResourceManager>.instance.GetSmallPortrait(cuc, 0, true);
			}
            if (healthbar != null)
            {
                healthbar.enabled = true;
                // Bar fill and colour both use the health ratio; 30 of 60 health gives 0.5 for the
                // fill and for the gradient lookup.
                float gg = (float)unit.health / unit.maxHealth;
                healthbar.fillAmount = gg;
                healthbar.color = characterUIInfo.healthGradient.Evaluate(gg);
            }

            var trainingReq = unit.TrainingRequirement();
            var trainingProgress = unit.stats.GetStatValue("TRAINING_NODES");

            int remaining = Math.Max(0, trainingReq - trainingProgress);
            // With TRAINING_LIMIT at 1 or more, the tooltip says the limit is reached. Otherwise
            // progress is shown when it is positive or the unit has the Training role, capped at
            // the requirement: requirement 5 and progress 7 shows 5/5.
            var trainingCap = (unit.stats.GetStatValue("TRAINING_LIMIT") < 1);

            string desc = "";
            desc += $"Health: {unit.health}/{unit.maxHealth}\n";
            if (!trainingCap)
            {
                desc += "Training: limit reached";

            }
            else if (trainingProgress > 0 || unit.teamRole == PlayerCharacter.TeamRole.Training)
            {
                desc += $"Training progress: {Math.Min(trainingReq, trainingProgress)}/{trainingReq}";
            }
            tooltip.TooltipDesc = desc;
        }

        /// <summary>
        /// New data also clears Moving, which hides the outline and turns the tooltip back on.
        /// </summary>
        public override void SetData(object data)
		{
			base.SetData(data);
			UpdateFromCharacter(this.data);
			Moving = false;
		}

		/// <summary>
		/// Navigation input is wrapped and sent up the hierarchy instead of moving the selection
		/// directly.
		/// </summary>
		public void OnMove(AxisEventData eventData)
		{
            var ev = new MoveSelectedObjEvent(gameObject, eventData);
            ExecuteEvents.ExecuteHierarchy<IMoveSelectedObjEvent>(gameObject, ev, IMoveSelectedObjEvent.SendOnMoveSelected);
        }
        public Image healthbar;

        /// <summary>
        /// Only the start of a drag is refused for an empty slot; drag and end-drag are still
        /// passed on.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
		{
			if (Data == null)
			{
				return;
			}
			var tab = GetComponentInParent<TeamRoleTab>();
			if (tab != null)
			{
				tab.HandleButtonDrag(this, eventData);
			}
		}
		public void OnEndDrag(PointerEventData eventData)
		{
			var tab = GetComponentInParent<TeamRoleTab>();
			if (tab != null)
			{
				tab.StopDrag();
			}
		}
		public void OnDrag(PointerEventData eventData)
		{
			var tab = GetComponentInParent<TeamRoleTab>();
			if (tab != null)
			{
				tab.ProcessDragMove(this, eventData);
			}
		}

        /// <summary>
        /// If an open tooltip is closed (EndShow returns true), the cancel stops here; otherwise it
        /// goes to the parent's cancel handler.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
			if (tooltip.enabled && tooltip.EndShow())
			{
				return;
			}

            EventBubbling.ForwardToParent(gameObject, eventData, ExecuteEvents.cancelHandler);
        }

        public bool Moving
		{
			get
			{
				return moving;
			}
			set
			{
				moving = value;
				outline2.enabled = moving;
				tooltip.enabled = !moving;
			}
		}

        public CharacterUIInfo characterUIInfo;
        public UITextHint tooltip;
    }
}
