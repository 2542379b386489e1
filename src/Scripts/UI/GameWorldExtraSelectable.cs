/*
 * Lets a world-space object be a target of the extra controller navigation. While enabled, it
 * listens for the navigation start event. When a pass begins and its options accept the event's
 * group, it offsets its rect by the object's world position, converts that rect to screen space
 * with the main camera, and adds itself to the event's receiver list. When the navigation system
 * later selects or deselects it, it starts or ends any hint on the same object and, if enabled,
 * sends a simulated pointer enter or exit.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class GameWorldExtraSelectable : MonoBehaviour, NorviVan.UI.ExtraNavigationSystem.IExtraSelectables
    {


        /// <summary>
        /// Rect in world units relative to the object; only the object's position is added to its
        /// corner, and its size is used as set.
        /// </summary>
        public Rect dimensions;
        public NorviVan.UI.ExtraNavigationSystem.CommonOptions commonOptions;

        public bool sendPointerEnter = false;
        PointerEventData pev;

        PointerEventData simulatedPointerEvent
        {
            get
            {
                // Created on first use from the event system current at that moment, then reused
                // for every later enter and exit.
                pev ??= EventExtensions.MakeSimulatedPointerEvent(EventSystem.current);
                return pev;
            }
        }

        public void Deselect()
        {
            var baseHint = GetComponent<UIHintBase>();
            if (baseHint != null)
            {
                baseHint.EndShow();
            }

            if (sendPointerEnter)
            {
                ExecuteEvents.Execute(gameObject, simulatedPointerEvent, ExecuteEvents.pointerExitHandler);
            }
        }

        public void Select(ExtraNavigationSystem.NavReceiverItem target, ExtraNavigationSystem navSystem)
        {
            var baseHint = GetComponent<UIHintBase>();
            if (baseHint != null)
            {
                baseHint.StartShow(true);
            }

            if (sendPointerEnter)
            {
                ExecuteEvents.Execute(gameObject, simulatedPointerEvent, ExecuteEvents.pointerEnterHandler);
            }
        }

        void OnEnable()
        {
            ObserverEngineScene.Events.AddListener<ExtraNavigationSystem.ExtraNavigationStartEvent>(OnExtraNavigationStart);
        }
        void OnExtraNavigationStart(System.Object o, ExtraNavigationSystem.ExtraNavigationStartEvent ev)
        {
            if (!commonOptions.ShouldUse(ev))
            {
                return;
            }

            NorviVan.UI.ExtraNavigationSystem.NavReceiverItem item = new NorviVan.UI.ExtraNavigationSystem.NavReceiverItem();
            var rect = dimensions;
            // Example: dimensions at (-0.5, -0.5) with size (1, 1) on an object at (3, 2) give a
            // rect at (2.5, 1.5) of size (1, 1) before the screen conversion.
            rect.position += (Vector2)transform.position;
            rect = TooltipEngine.WorldRectToScreen(rect, Camera.main);
            item.group = commonOptions.group;
            item.selectable = (NorviVan.UI.ExtraNavigationSystem.IExtraSelectables)this;
            item.rect = rect;
            ev.interactables.Add(item);
        }

        void OnDisable()
        {
            // The null-conditional skips the removal when EventsDontCreate yields null.
            ObserverEngineScene.EventsDontCreate?.RemoveListener<ExtraNavigationSystem.ExtraNavigationStartEvent>(OnExtraNavigationStart);
        }
    }
}
