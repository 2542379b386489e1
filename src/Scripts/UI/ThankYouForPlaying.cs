/*
 * Leaves the finished run by blocking menu input, clearing the save slot's active run flag,
 * saving, and then switching to the main menu whatever the save result.
 */
using DG.Tweening;
using UnityEngine;

namespace NorviVan.UI
{
    public class ThankYouForPlaying : MonoBehaviour
    {
        public void Exit()
        {
            GetComponent<SimpleMenu>().InputDisable();
            Profile.GetSaveSlot().hasActiveRun = false;
            SingletonTemplate<SaveProcessor>.instance.RunSave(true, (bool good) =>
            {
                SingletonTemplate<SceneSwitcher>.instance.SwitchMainMenu();
            });
        }
    }
}
