/*
 * Forwards pointer click, enter and exit events on this object to UnityEvents. Each event carries
 * the CombatUnit from the CombatUnitDrawer on the same GameObject, plus the pointer data. The
 * CombatUnitDrawer component is looked up on every event.
 */
using NorviVan;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace NorviVan
{
    /// <summary>
    /// MonoBehaviour that enables click events for CombatUnitDrawer
    /// </summary>
    public class UnitSelect : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public UnityEvent<(CombatUnit unit, PointerEventData eventData)> OnClick = new();
        public UnityEvent<(CombatUnit unit, PointerEventData eventData)> OnPointerEnter = new();
        public UnityEvent<(CombatUnit unit, PointerEventData eventData)> OnPointerExit = new();

        /// <summary>
        /// UnityEvent.RemoveAllListeners removes only listeners added from code; listeners set in
        /// the inspector stay.
        /// </summary>
        public void RemoveAllListeners() {
            OnClick.RemoveAllListeners();
            OnPointerEnter.RemoveAllListeners();
            OnPointerExit.RemoveAllListeners();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only left-button clicks are forwarded.
            if(eventData.button != PointerEventData.InputButton.Left) return;

            OnClick.Invoke((GetComponent<CombatUnitDrawer>().unit, eventData));
        }

        /// <summary>
        /// Explicit interface implementation is needed because the public UnityEvent field already
        /// uses the name OnPointerEnter.
        /// </summary>
        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            // Enter is dropped while the cursor is hidden or the pointer is still, so a unit that
            // ends up under a resting cursor is not picked. Exit has no such filter.
            if(!Cursor.visible || !eventData.IsPointerMoving()) return; //don't select units that are under cursor when pressing MouseControl on Move

            OnPointerEnter.Invoke((GetComponent<CombatUnitDrawer>().unit, eventData));
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            OnPointerExit.Invoke((GetComponent<CombatUnitDrawer>().unit, eventData));
        }
    }
}
