/*
 * Adapts a Rewired ControlMapper to the game's menu system. Open and Close ask MenuManager to open
 * or close this menu, and SetVisible shows or hides the mapper. Input enable and disable calls
 * report their change through MenuManager events. The opened flag records the last request, while
 * state decides whether Open or Close may proceed. On disable, it clears the EventSystem selection
 * if the selection lies inside this object.
 */
using NorviVan.UI;
using Rewired;
using Rewired.UI.ControlMapper;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace NorviVan
{
    public class RewiredRemapperWindow : MonoBehaviour, IMenu, InputFocusManager.IInputConsumer
    {
        [SerializeField]
        private UnityEvent onOpen = new UnityEvent();
        [SerializeField]
        private UnityEvent onClose = new UnityEvent();

        public CanvasGroup canvasGroup;
		public GameObject overlay;
		public GameObject window;
		public GameObject firstSelected;
		private bool opened = false;
		private bool inputEnabled;

		public int group;

        public Rewired.UI.ControlMapper.ControlMapper mappingEditor;
        

        /// <summary>
        /// The menu id is the GameObject name, so two windows with the same name share an id.
        /// </summary>
        public string GetId()
        {
            return gameObject.name;
        }

        public bool Openeed => opened;
        public bool InputEnabled => inputEnabled;

        public UnityEvent OnOpen => onOpen;
        public UnityEvent OnClose => onClose;
        public NorviVan.UI.IMenu.State state { get; set; }
        

        private void Awake()
        {
        }

        void EnableInteractables(bool value)
        {
        }

        public void EarlyDisableInput()
        {
            EnableInteractables(false);
            inputEnabled = false;
            MenuManager.SendMenuEvent(this, MenuEvent.Type.InputDisabled);
        }

        /// <summary>
        /// The early flag is ignored; both paths run the same disable sequence.
        /// </summary>
        public void InputDisable(bool early = false)
        {
            EarlyDisableInput();
        }

        public void InputEnable(bool firstTime)
        {
            inputEnabled = true;
            EnableInteractables(true);
            MenuManager.SendMenuEvent(this, MenuEvent.Type.InputEnabled);
        }

        public GameObject Overlay()
        {
            return overlay;
        }

        public void SetVisible(bool show)
        {
            if(show)
            {
                mappingEditor.Open();
            }
            else
            {
                mappingEditor.Close(immediate: false);
            }
        }

        public GameObject Window()
        {
            return window;
        }

        public void Open()
        {
            // Only a fully closed menu can start opening, so repeated calls while opening or open
            // do nothing.
            if(state != IMenu.State.Closed)
            {
                return;
            }

            opened = true;
            MenuManager.AttemptOpen(this);
        }

        public void Close()
        {
            if(state != IMenu.State.Opened)
            {
                return;
            }
            opened = false;
            MenuManager.AttemptClose(this);
        }

        public void Toggle()
        {
            // Chooses by the opened flag rather than state, so during a transition the chosen call
            // can still be refused by its state guard.
            if(opened)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        public void ClosingFromRewired()
        {
            Close();
        }

        private void OnDisable()
        {
            // Walks up the parents from the selected object's transform. If this object or one of
            // its children holds the selection, the selection is cleared so a disabled object does
            // not stay selected.
            var selected = EventSystem.current?.currentSelectedGameObject?.transform;
            bool isHighlighted = false;
            while (selected != null)
            {
                if (selected == transform)
                {
                    isHighlighted = true;
                    break;
                }
                selected = selected.parent;
            }
            if (isHighlighted)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        public int Group()
        {
            return group;
        }

        [ContextMenu("debug focus")]
        public void TestFocus()
        {
            Debug.Log(" " + EventSystem.current.currentSelectedGameObject?.name, EventSystem.current.currentSelectedGameObject);
        }
    }
}
