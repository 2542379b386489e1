/*
 * Opens and closes the IMenu on this GameObject through MenuManager overlay calls, passing the
 * slide vectors and empty callbacks.
 */
using UnityEngine;

namespace NorviVan.UI
{
    public class MenuOverlaySlideSetup : MonoBehaviour
    {
        public Vector2 slideFrom;
        public Vector2 slideTo;

        public void OpenAnimation() {
            MenuManager.OpenWithOverlay(GetComponent<IMenu>(), slideFrom, () => {
            }, slideTo);
        }

        public void CloseAnimation() {
            // Only slideFrom is passed when closing.
            MenuManager.CloseWithOverlay(GetComponent<IMenu>(), slideFrom, () => {
            });
        }

    }
}
