/*
 * Turns input from Rewired player 0 into UI scroll events so a view can scroll without pointing at
 * it. Each frame it takes one amount from the first source that passes the deadzone, optionally
 * adds a mouse axis, and if the total exceeds the deadzone sends it up the hierarchy from the
 * selected object, this object, or targetOverride.
 */
using UnityEngine;
using Rewired;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorviVan.UI
{

    public class NonMouseScroller : MonoBehaviour
    {
        private Rewired.Player player;

        [Tooltip("Disable this if window uses tabs")]
        public bool usePageButtons;

        [Tooltip("Disable this if window contains selectable items")]
        public bool useMoveButtons;

        public bool nonFocusScrollwheel;

        const float deadzone=0.02f;
        const float scrollSpeed=3.0f;

        const float pressSpeed=0.5f;

        [Tooltip("Keep unset for sending event to currently selected object or it's parent")]
        public GameObject targetOverride;

        private PointerEventData eventData;

        void OnEnable() {
            player = ReInput.players.GetPlayer(0);
        }

        // Update is called once per frame
        void Update () {

            // The axis value is scaled by frame time and scrollSpeed here and by scrollSpeed again
            // below: full deflection at 60 fps gives 1 × 0.0167 × 3 = 0.05, then a scrollDelta of
            // 0.15.
            float y = player.GetAxis(21) * Time.unscaledDeltaTime * scrollSpeed;

            if (usePageButtons && Mathf.Abs(y) < deadzone) {
                // The repeating buttons replace y with +1, -1 or 0 times pressSpeed, so one repeat
                // gives 0.5 and a scrollDelta of 1.5, independent of frame time.
                y = (player.GetButtonRepeating(14) ? 1 : 0)
                    - (player.GetButtonRepeating(15) ? 1 : 0);
                y *= pressSpeed;
            }

            if (useMoveButtons && Mathf.Abs(y) < deadzone) {
                y = player.GetAxis(2) * Time.unscaledDeltaTime * scrollSpeed;
            }

            if (nonFocusScrollwheel && player.controllers.hasMouse)
            {
                Mouse mouse = player.controllers.Mouse;
    			if (mouse.axisCount >= 2)
    			{
    				y += mouse.GetAxisById (2);
    			}
            }

            if (Mathf.Abs(y) > deadzone) {

                GameObject currSelected = EventSystem.current.currentSelectedGameObject;
                if (currSelected == null || !currSelected.activeInHierarchy) {
                    currSelected=gameObject;
                }

                if (targetOverride) {
                    currSelected = targetOverride;
                }

                // One PointerEventData is created lazily and reused for every scroll.
                if (eventData == null) {
                    eventData = new PointerEventData(EventSystem.current);
                }

                eventData.scrollDelta = new Vector2(0, y * scrollSpeed);

                ExecuteEvents.ExecuteHierarchy(ExecuteEvents.GetEventHandler<IScrollHandler>(currSelected), eventData, ExecuteEvents.scrollHandler);
            }
        }
    }

}
