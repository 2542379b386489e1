/*
 * Each frame, allows mouse input to the Rewired UI module only while the cursor is visible, and
 * disables the module and player 0 while the platform overlay pause is set.
 */
using Rewired;
using Rewired.Integration.UnityUI;
using UnityEngine;

namespace NorviVan {

public class InputModuleExtra : MonoBehaviour {
    public RewiredStandaloneInputModule inputModule;
    private Player player;
    private void OnEnable() {
        player = ReInput.players.GetPlayer(0);
    }

    public void Update() {
      
        inputModule.allowMouseInput = Cursor.visible;
        inputModule.enabled = !Profile.getInstance().platformInterface.OverlayPause;
        player.isPlaying = inputModule.enabled;
    }
}

}
