/*
 * Turns left clicks into submit events on this object, passing the pointer data as the submit
 * data.
 */
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class ClickSubmit : UnityEngine.MonoBehaviour, IPointerClickHandler
    {
        public bool submitOnSingleClick = false;
        
        public bool submitOnDoubleClick = true;

        public void OnPointerClick(PointerEventData eventData)
        {
            // By default only a left click with clickCount exactly 2 submits, so a triple click
            // does nothing.
            if (!submitOnSingleClick)
            {
                if (submitOnDoubleClick && eventData.clickCount == 2 && eventData.button == PointerEventData.InputButton.Left)
                {
                    ExecuteEvents.Execute(gameObject, eventData, ExecuteEvents.submitHandler);
                }
            }
            else
            {
                // Single-click mode submits only on clickCount 1 and ignores submitOnDoubleClick.
                if (eventData.clickCount == 1 && eventData.button == PointerEventData.InputButton.Left)
                {
                    ExecuteEvents.Execute(gameObject, eventData, ExecuteEvents.submitHandler);
                }
            }
        }
    }
}
