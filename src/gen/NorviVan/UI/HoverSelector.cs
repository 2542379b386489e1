/*
 * On pointer enter, selects the object under the pointer by assigning eventData.selectedObject,
 * which the EventSystem applies.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class HoverSelector : MonoBehaviour, IPointerEnterHandler
    {
        bool selectableChecked;

        Selectable selectable;
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!eventData.IsActivePointerEnter())
                return;
            
            // The Selectable lookup happens once, so a Selectable added later is not noticed.
            if (!selectableChecked)
            {
                this.selectable = GetComponent<Selectable>();
                selectableChecked = true;
            }

            // Objects without a Selectable are still selected; a non-interactable one, or one with
            // navigation None, is not.
            if (this.selectable)
            {
                if (!selectable.IsInteractable() || selectable.navigation.mode == Navigation.Mode.None)
                    return;
            }
            
            eventData.selectedObject = gameObject;
        }
    }
}
