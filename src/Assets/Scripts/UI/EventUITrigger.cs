/*
 * Closes its SimpleMenu one frame after it finishes opening. When the menu closes, it broadcasts a
 * Message carrying messageId. Ending2 reacts to the id "ticketsDone".
 */
using System;
using NorviVan.UI;
using UnityEngine;

namespace NorviVan
{
    public class EventUITrigger : MonoBehaviour, IMenuEventHandler
    {
        public string messageId;

        internal class Message
        {
            public string id;
        }

        public void OnMenuEvent(MenuEvent ev)
        {
            if (ev.type == MenuEvent.Type.OpenFinished)
            {
                // Deferred to the next frame rather than closing inside the open-finished event.
                Util.RunNext(this, () => GetComponent<SimpleMenu>().Close());
            }
            
            if (ev.type == MenuEvent.Type.Closed)
            {
                ObserverEngineScene.EventsDontCreate?.SendEvent(this, new Message { id = messageId });
            }
        }
    }
}
