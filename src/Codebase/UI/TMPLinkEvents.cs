/*
 * Turns pointer movement over a TextMeshPro text into link enter and exit events.
 * TMPLinkMouseEvents hit-tests the pointer against the text's links and tracks the hovered link
 * index. It sends a TMPLinkEvent carrying the link info to ITMPLinkEventHandler components. When
 * the pointer moves between links, an exit for the old link precedes the enter for the new one. An
 * exit is also sent on pointer exit or disable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace NorviVan.UI {
    /// Similar to BaseEventData, for link tooltips.
    [Blackjack.Documentable("UI")] public class TMPLinkEvent: BaseEventData {
        public TMPLinkEvent(TMP_LinkInfo link, EventSystem eventSystem = null): base(eventSystem) {
            this.link = link;
        }

        public TMP_LinkInfo link;
    }

    public interface ITMPLinkEventHandler: IEventSystemHandler {
        void OnLinkEnter(TMPLinkEvent ev);
        void OnLinkExit(TMPLinkEvent ev);
    }

    [RequireComponent(typeof(TextMeshProUGUI))]
    class TMPLinkMouseEvents:
        MonoBehaviour,
            IPointerMoveHandler,
            IPointerExitHandler
    {
        /// <summary>
        /// -1 means no link is hovered; otherwise it is an index into text.textInfo.linkInfo.
        /// </summary>
        int linkIndex = -1;
        TextMeshProUGUI text;

        void Awake() {
            text = GetComponent<TextMeshProUGUI>();
        }

        void OnDisable() {
            if (linkIndex >= 0) {
                HandleLinkExit();
            }
        }

        void HandleMovementInside(PointerEventData mouseEvent) {
            // A null camera suits a Screen Space Overlay canvas; the call returns -1 when no link
            // lies under the pointer.
            var newIndex = TMP_TextUtilities.FindIntersectingLink(
                text,
                mouseEvent.position,
                null);
            if (newIndex != linkIndex) {
                if (linkIndex != -1)
                    HandleLinkExit();
                linkIndex = newIndex;
                if (linkIndex != -1)
                    HandleLinkEnter();
            }
        }

        void HandleLinkExit() {
            var links = text.textInfo.linkInfo;
            // Out-of-range indices send nothing.
            if (0 > linkIndex || linkIndex >= links.Length) return;

            var link = links[linkIndex];
            // Cleared before the handler runs, so if the handler disables this object, OnDisable
            // does not send a second exit.
            linkIndex = -1;

            var evt = new TMPLinkEvent(link);
            // Execute reaches handlers on this object only, not its parents.
            ExecuteEvents.Execute<ITMPLinkEventHandler>(gameObject, evt,
                (o, ev) => o.OnLinkExit((ev as TMPLinkEvent)));
        }

        void HandleLinkEnter() {
            var links = text.textInfo.linkInfo;
            if (0 > linkIndex || linkIndex >= links.Length) return;

            var link = links[linkIndex];

            var evt = new TMPLinkEvent(link);
            ExecuteEvents.Execute<ITMPLinkEventHandler>(gameObject, evt,
                (o, ev) => o.OnLinkEnter((ev as TMPLinkEvent)));
        }

        public void OnPointerExit(PointerEventData eventData) {
            if (linkIndex >= 0) {
                HandleLinkExit();
            }
        }

        public void OnPointerMove(PointerEventData eventData) {
            HandleMovementInside(eventData);
        }

    }
}
