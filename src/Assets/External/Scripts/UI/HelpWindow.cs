/*
 * Displays one row of the help list, either a group header or an entry. SetData shows the
 * localized name, fold arrows on groups, and an indent plus an unseen marker on entries. Left and
 * right navigation folds or unfolds groups through the parent HowToPlayTab, and selecting a row
 * marks its entry as seen.
 */
using System;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class HelpListItem : DataItemDisplayBase<HowToPlayTab.HelpEntryData>, IMoveHandler, ISelectHandler
    {
        public TMPro.TMP_Text text;
        public UnityEngine.UI.Image background;

        public GameObject arrowFolded;
        public GameObject arrowExpanded;

        public GameObject newIndicator;
        public float nestedIndentation = 2f;

        public void OnScroll(UnityEngine.EventSystems.PointerEventData eventData)
        {
        }
        public override void SetData(System.Object data)
        {
            base.SetData(data);

            // Both arrows are hidden first, so only a group row turns one back on, matching its
            // current expanded state.
            arrowExpanded.SetActive(false);
            arrowFolded.SetActive(false);
            
            if (Data.entry != null) {
                text.text = Data.entry.name.GetLocalizedString();
                // Entry rows shrink the background by nestedIndentation relative to its anchors,
                // while group rows reset it to zero, which gives entries their nested look.
                background.rectTransform.sizeDelta = new Vector2(-nestedIndentation, 0);
                newIndicator.SetActive(!Data.state.seen);
            } else {
                text.text = Data.group.name.GetLocalizedString();
                background.rectTransform.sizeDelta = Vector2.zero;
                if (Data.expanded) {
                    arrowExpanded.SetActive(true);
                } else {
                    arrowFolded.SetActive(true);
                }
                newIndicator.SetActive(false);
            }
        }
        public void Activated()
        {
            GetComponentInParent<HowToPlayTab>().GroupClicked(Data);
        }

        public void OnMove(AxisEventData eventData)
        {
            if (eventData.moveDir == MoveDirection.Left) {
                // Entries are listed only while their group is expanded, so this toggle folds the
                // group, and GroupClicked moves the selection onto the group row.
                if (Data.entry != null) {
                    // Collapse the parent group
                    GetComponentInParent<HowToPlayTab>().GroupClicked(Data.groupEntry);
                }
            }
            if (Data.entry == null) {
                if (eventData.moveDir == MoveDirection.Left) {
                    if (Data.expanded) {
                        GetComponentInParent<HowToPlayTab>().GroupClicked(Data);
                    }
                }
                if (eventData.moveDir == MoveDirection.Right) {
                    if (!Data.expanded) {
                        GetComponentInParent<HowToPlayTab>().GroupClicked(Data);
                    }
                }
            }
        }

        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            // Group rows carry no state, hence the null check.
            if (Data?.state != null)
                Data.state.seen = true;
            newIndicator.SetActive(false);
        }
    }
}
