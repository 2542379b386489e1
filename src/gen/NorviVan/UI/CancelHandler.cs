/*
 * Cancel events reaching this object invoke onCancel, then bubble to the nearest ancestor cancel
 * handler unless forwardToParent is cleared.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace NorviVan.UI
{
    public class CancelHandler : EventBubbler<ICancelHandler>, ICancelHandler
    {
        public UnityEvent onCancel;
        
        public void OnCancel(BaseEventData eventData)
        {
            onCancel.Invoke();
            Forward(eventData, ExecuteEvents.cancelHandler);
        }
    }
}
