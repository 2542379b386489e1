/*
 * Menu contract: overlay and window objects, visibility, open, close and toggle calls, open and
 * close events, and a state cycling through Closed, Opening, Opened and Closing. Every menu is
 * also an input consumer.
 */
using UnityEngine;
using UnityEngine.Events;

namespace NorviVan.UI {
    public interface IMenu : InputFocusManager.IInputConsumer {
        GameObject Overlay();
        GameObject Window();

        void SetVisible(bool show);

        void Open();
        void Close();
        void Toggle();

        UnityEvent OnOpen { get; }

        UnityEvent OnClose { get; }

        State state { get; set; }
        public enum State {
            Closed,
            Closing,
            Opening,
            Opened
        }
    }
}
