
/*
 * Links pointer hover and navigation selection to UIHintBase's show and hide cycle. Leaving or
 * deselecting always hides the tooltip. Entering shows it only for real or simulated pointer
 * entries, and selecting shows it only when enabled and caused by axis navigation.
 */
using NorviVan;
using NorviVan.UI;


using UnityEngine;
using UnityEngine.EventSystems;

/**
 * Hint base, that shows tooltip via subclass
 */
public abstract class UIHoverHintBase : UIHintBase, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    public bool showOnSelected;

    public void OnDeselect(BaseEventData eventData)
    {
        EndShow();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Only active pointer enters or simulated pointer events pass this check.
        if (!eventData.IsActivePointerEnter() && !eventData.IsSimulatedPointerEvent())
            return;
        StartShow();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        EndShow();
    }

    public void OnSelect(BaseEventData eventData)
    {
        // AxisEventData means the selection came from directional navigation, not from a click.
        // This lets keyboard and gamepad users see the tooltip.
        if (showOnSelected && eventData is AxisEventData)
        {
            StartShow();
        }
    }
}
