/*
 * Forwards a submit event from this object to its parent through EventBubbling.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI {
    [Blackjack.Documentable("UI")] public class SubmitParent: MonoBehaviour {
        public void SendSubmitToParent() {
            if (eventData == null)
                eventData = new BaseEventData(EventSystem.current);

            EventBubbling.ForwardToParent(gameObject, eventData, ExecuteEvents.submitHandler);
        }

        /// <summary>
        /// Created on the first send and reused afterwards, keeping the event system that was
        /// current then.
        /// </summary>
        private BaseEventData eventData;
    }
}
