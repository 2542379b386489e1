/*
 * Submit events reaching this object invoke onSubmit, then bubble to the nearest ancestor submit
 * handler; SendSubmit raises a submit from code with one cached event data object.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace NorviVan.UI
{
    public class AcceptHandler : EventBubbler<ISubmitHandler>, ISubmitHandler
    {
        public UnityEvent onSubmit;

        BaseEventData submitEventData;

        public void OnSubmit(BaseEventData eventData)
        {
            onSubmit.Invoke();
            Forward(eventData, ExecuteEvents.submitHandler);
        }

        public void SendSubmit()
        {
            // Created once from the current EventSystem; Reset clears the used flag left by the
            // previous send.
            if (submitEventData == null)
                submitEventData = new BaseEventData(EventSystem.current);

            submitEventData.Reset();
            ExecuteEvents.Execute(gameObject, submitEventData, ExecuteEvents.submitHandler);
        }
    }
}
