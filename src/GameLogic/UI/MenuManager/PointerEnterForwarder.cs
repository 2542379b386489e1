/*
 * Passes pointer enter and exit events received here to EventBubbling.ForwardToParent, with a
 * callback that casts the data back to PointerEventData and calls the matching method on the
 * handler it is given.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class PointerEnterForwarder : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
    {
        public void OnPointerEnter(PointerEventData eventData)
        {
            EventBubbling.ForwardToParent<IPointerEnterHandler>(gameObject, eventData, (IPointerEnterHandler handler, BaseEventData data) => {
                handler.OnPointerEnter(data as PointerEventData);
            });
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            EventBubbling.ForwardToParent<IPointerExitHandler>(gameObject, eventData, (IPointerExitHandler handler, BaseEventData data) => {
                handler.OnPointerExit(data as PointerEventData);
            });
        }
    }
}
