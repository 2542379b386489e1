/*
 * Reports whether the player, on this frame, pressed either direction of action id 1 or 2.
 */
using Rewired;
using Rewired.Integration.UnityUI;
using UnityEngine;

namespace NorviVan {

internal static class InputHelpers {
    public static bool AnyNavigationButtonPressed(Rewired.Player player) {
        return player.GetButtonDown(1) ||
               player.GetNegativeButtonDown(1) ||
               player.GetButtonDown(2) ||
               player.GetNegativeButtonDown(2);
    }
}

}
