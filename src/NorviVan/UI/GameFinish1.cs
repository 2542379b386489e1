/*
 * On a Launch menu event, closes the menu on this object and starts the journal's game over
 * sequence with the side ending result. Other event types are ignored.
 */
using UnityEngine;

namespace NorviVan.UI
{
    public class GameFinish1 : MonoBehaviour, IMenuEventHandler
    {

        public void OnMenuEvent(MenuEvent ev)
        {
            if (ev.type == MenuEvent.Type.Launch)
            {
                var menu = this.GetComponent<IMenu>();
                menu.Close();
                MapUI.instance.journalScroller.RunGameOverSequence(JournalScroller.GameOverResult.SideEnding);
            }
        }
    }
}
