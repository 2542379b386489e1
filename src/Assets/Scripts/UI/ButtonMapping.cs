/*
 * Builds the list of remappable input actions from Rewired's mapping data each time the component
 * is enabled, and hands it to a DataItemContainer that shows each entry through a
 * ButtonMappingItem. Axis actions become two rows, one per direction, and button actions become
 * one row covering the full range. ButtonMappingItem picks each row's label from the action's
 * descriptive names by that range, and gives the same action and range to its ButtonPressTooltip.
 * Edit opens the Rewired ControlMapper menu, where the actual rebinding happens.
 */
using System.Collections.Generic;
using Rewired;
using Rewired.UI.ControlMapper;
using TMPro;
using UnityEngine;

namespace NorviVan.UI
{
    public class ButtonMapping : MonoBehaviour
    {
        public DataItemContainer content;
        public ControlMapper mappingEditor;

        /// <summary>
        /// Reused list, cleared at the start of each Refresh so entries don't pile up across
        /// repeated enables.
        /// </summary>
        List<ButtonMappingListData> data = new List<ButtonMappingListData>();

        void OnEnable()
        {
            Refresh();
        }

        /// <summary>
        /// Non-assignable categories and actions are skipped at both levels, so a non-assignable
        /// category hides all of its actions. Example: one assignable category with a "Move" axis
        /// and a "Jump" button yields three rows: Move positive, Move negative and Jump full.
        /// </summary>
        void Refresh()
        {
            data.Clear();
            foreach (var category in ReInput.mapping.ActionCategories)
            {
                if (!category.userAssignable)
                {
                    continue;
                }
                foreach (var action in ReInput.mapping.ActionsInCategory(category.id, true))
                {
                    if (!action.userAssignable)
                    {
                        continue;
                    }
                    if (action.type == InputActionType.Axis)
                    {
                        data.Add(new ButtonMappingListData { action = action, actionRange = AxisRange.Positive });
                        data.Add(new ButtonMappingListData { action = action, actionRange = AxisRange.Negative });
                    }
                    else if (action.type == InputActionType.Button)
                    {
                        data.Add(new ButtonMappingListData { action = action, actionRange = AxisRange.Full });
                    }
                }
            }
            Debug.Log($"setting list items {data.Count}");
            content.SetData(data);
        }

        public void Edit()
        {
            mappingEditor.GetComponent<IMenu>().Open();
        }
    }

    public class ButtonMappingListData
    {
        public InputAction action;
        public AxisRange actionRange;
    }

    public class ButtonMappingItem : DataItemDisplayBase<ButtonMappingListData>
    {
        public TMP_Text label;
        public ButtonPressTooltip hintDisplay;

        public override void SetData(object data)
        {
            base.SetData(data);
            hintDisplay.range = Data.actionRange;
            hintDisplay.action = Data.action;
            // Set before the switch so that a range outside the three cases still gets the general
            // name.
            string name = Data.action.descriptiveName;
            switch (Data.actionRange)
            {
                case AxisRange.Full:
                    name = Data.action.descriptiveName;
                    break;
                case AxisRange.Positive:
                    name = Data.action.positiveDescriptiveName;
                    break;
                case AxisRange.Negative:
                    name = Data.action.negativeDescriptiveName;
                    break;
            }
            label.text = name;
        }
    }
}
