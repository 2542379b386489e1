/*
 * Registers this object as a target for ExtraNavigationSystem. While enabled it listens for the
 * navigation start event, and when its group matches it adds an entry with its screen rect and
 * itself as the handler. When the system moves focus onto or off it, Select and Deselect start or
 * end the UIHintBase on the same object. If sendPointerEnter is set, they also send simulated
 * pointer enter or exit events so hover reactions run.
 */
using Rewired;
using Rewired.Integration.UnityUI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorviVan.UI
{
    public class SingleExtraSelectable : MonoBehaviour, ExtraNavigationSystem.IExtraSelectables
    {
        public int group;
        public bool includeInDefault = true;

        public bool sendPointerEnter;

        PointerEventData pev;

        /// <summary>
        /// Built once from the current EventSystem and reused for every enter and exit.
        /// </summary>
        PointerEventData simulatedPointerEvent => pev ?? (pev = EventSystem.current.MakeSimulatedPointerEvent());

        public void Deselect()
        {
            var hint = GetComponent<UIHintBase>();

            if (hint != null) {
                hint.EndShow();
            }

            if (sendPointerEnter)
                ExecuteEvents.Execute<IPointerExitHandler>(gameObject, simulatedPointerEvent, ExecuteEvents.pointerExitHandler);
        }

        public void Select(ExtraNavigationSystem.NavReceiverItem target, ExtraNavigationSystem navSystem)
        {
            var hint = GetComponent<UIHintBase>();

            if (hint != null) {
                hint.StartShow(true);
            }
            
            if (sendPointerEnter)
                ExecuteEvents.Execute<IPointerEnterHandler>(gameObject, simulatedPointerEvent, ExecuteEvents.pointerEnterHandler);
        }

        void OnEnable()
        {
            ObserverEngineScene.Events.AddListener<ExtraNavigationSystem.ExtraNavigationStartEvent>(OnExtraNavigationStart);
        }

        void OnExtraNavigationStart(object o, ExtraNavigationSystem.ExtraNavigationStartEvent ev)
        {
            // Group -1 collects objects with includeInDefault set; any other group collects only
            // exact matches, so an object in group 2 answers group 2 but not group 3.
            if (ev.group == -1 ? !includeInDefault : group != ev.group)
                return;

            var selectableObject = new ExtraNavigationSystem.NavReceiverItem();
            var rect = transform as RectTransform;
            selectableObject.obj = rect;
            selectableObject.group = group;
            selectableObject.selectable = this;
            // The entry's rect is the transform's rectangle converted to screen space.
            selectableObject.rect = TooltipEngine.RectTransformToScreen(rect);

            ev.interactables.Add(selectableObject);
        }

        void OnDisable()
        {
            ObserverEngineScene.EventsDontCreate?.RemoveListener<ExtraNavigationSystem.ExtraNavigationStartEvent>(
                OnExtraNavigationStart);
        }
    }
}
