/*
 * Keeps a list of open menus whose last entry is the top, and mirrors each change into
 * InputFocusManager so input focus follows the list. Callers go through the static AttemptOpen and
 * AttemptClose, which set the menu's state around the private Push and Pop; both do nothing when
 * no manager is registered. OpenWithOverlay and CloseWithOverlay wrap those calls in DOTween
 * slides of the menu window, holding the state at Opening or Closing until the tween ends.
 * SendMenuEvent delivers lifecycle events to handler components on the menu's own GameObject.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Pool;

namespace NorviVan.UI
{
    public class MenuManager : MonoBehaviour
    {
        /// <summary>
        /// When set, the first manager persists across scene loads and any later manager destroys
        /// its own GameObject; when clear, later managers stay alive but currentManager keeps
        /// pointing at the first one.
        /// </summary>
        public bool destroyDuplicates;

        /// <summary>
        /// Ordered stack of menus; the last element is the topmost and the only one Pop will
        /// remove.
        /// </summary>
        private List<IMenu> activeMenus = new List<IMenu>();

        public GameObject initialMenu;


        public static MenuManager currentManager;

        private void Awake()
        {

            if (currentManager == null) {
                currentManager = this;

                if (destroyDuplicates) {
                   GameObject.DontDestroyOnLoad (gameObject);
                }
            } else if (destroyDuplicates && currentManager != this) {

                Destroy (gameObject);
            }

        }

        private void Start() {
            if (initialMenu != null) {
                IMenu menu = initialMenu.GetComponent<IMenu>();
                if (menu != null) {
                    menu.Open();
                }
            }
        }

        private void OnDestroy()
        {
            // Clearing the static only when it points here keeps a destroyed duplicate from
            // unregistering the live manager.
            if (currentManager == this) {
                currentManager = null;
            }
        }

        /// <summary>
        /// With completely false the menu stays in Opening and is pushed without active input, so
        /// the caller (as OpenWithOverlay does) must set Opened and enable input itself; with
        /// completely true it is marked Opened right away.
        /// </summary>
        public static void AttemptOpen(IMenu newActiveMenu, bool unique = false, bool completely = true)
        {
            if (currentManager != null) {
                newActiveMenu.state = IMenu.State.Opening;
                currentManager.Push(newActiveMenu, unique, completely);
                if (completely) {
                    newActiveMenu.state = IMenu.State.Opened;
                }
            }
        }

        public static void AttemptClose(IMenu activeMenu, bool playSound = true)
        {
            if (currentManager != null) {
                activeMenu.state = IMenu.State.Closing;
                // Pop only acts when the menu is on top, yet the state becomes Closed afterwards
                // either way.
                currentManager.Pop(activeMenu);
                activeMenu.state = IMenu.State.Closed;
            }
        }

        public static void SendMenuEvent(IMenu menu, MenuEvent.Type type) {
            GameObject go = ((MonoBehaviour)menu).gameObject;
            // The pooled list collects every IMenuEventHandler component on the menu's own
            // GameObject, not its children, and goes back to the pool when the using block ends;
            // the cast above requires the IMenu to be a MonoBehaviour.
            using (CollectionPool<List<IMenuEventHandler>, IMenuEventHandler>.Get(out var v))
            {
                v.Clear();
                go.GetComponents(v);
                var eventData = new MenuEvent(menu, type);
                foreach (IMenuEventHandler subscriber in v)
                {
                    subscriber.OnMenuEvent(eventData);
                }
            }
        }

        private void Push(IMenu newActiveMenu, bool unique = false, bool active = true)
        {

            if (activeMenus.Count > 0)
            {
                // Re-pushing the menu already on top does nothing: no event, no OnOpen, no focus
                // change.
                if (activeMenus[activeMenus.Count - 1] == newActiveMenu)
                {
                    return;
                }
            }

            // A unique menu already in the list is moved to the top and its focus entry raised,
            // without being shown again or raising Opened and OnOpen; without unique, a menu
            // already lower in the list is appended a second time.
            if (unique && activeMenus.Contains(newActiveMenu))
            {
                int index = activeMenus.IndexOf(newActiveMenu);
                activeMenus.RemoveAt(index);
                activeMenus.Add(newActiveMenu);

                InputFocusManager.currentManager.MoveToTopOrAdd(newActiveMenu);
            }
            else
            {
                newActiveMenu.SetVisible(true);
                InputFocusManager.currentManager.Push(newActiveMenu, active);
                activeMenus.Add(newActiveMenu);

                MenuManager.SendMenuEvent(newActiveMenu, MenuEvent.Type.Opened);
                newActiveMenu.OnOpen.Invoke ();
            }
        }

        private void Pop(IMenu activeMenu)
        {

            if (activeMenus.Count > 0)
            {
                IMenu menu = activeMenus[activeMenus.Count - 1];
                // A menu that is not the topmost is left alone; for the top one the Closed event
                // goes out before it is hidden and removed from input focus, and OnClose runs
                // last.
                if (menu == activeMenu)
                {
                    activeMenus.RemoveAt(activeMenus.Count - 1);
                    MenuManager.SendMenuEvent(activeMenu, MenuEvent.Type.Closed);
                    activeMenu.SetVisible(false);

                    InputFocusManager.currentManager.Remove(activeMenu);

                    activeMenu.OnClose.Invoke ();
                }
            }

        }

        private void Update() {
        }

        public delegate void OnActionCallback();

        /// <summary>
        /// Shorthand that slides to Vector2.zero with the background fade on and unique off.
        /// </summary>
        public static void OpenWithOverlay(IMenu activeMenu, Vector2 startPos, OnActionCallback openCallback)
        {OpenWithOverlay(activeMenu, startPos, openCallback, Vector2.zero, true, false);}

        public static void OpenWithOverlay(IMenu activeMenu, Vector2 startPos, OnActionCallback openCallback, Vector2 finalPos,
                                           bool fadeBg=true, bool unique=false)
        {
            GameObject mo = activeMenu.Overlay();
            if (mo != null) {
                mo.gameObject.SetActive(true);
                if (fadeBg) {
                    FadeUtil.FadeOutBg(mo, 0.25f, 0.5f);
                }
            }

            GameObject go = activeMenu.Window();
            // Pushed with completely false, so the state stays Opening and input stays off until
            // the slide's OnComplete sets Opened and enables input, and only if the menu still
            // holds focus then; SetUpdate(true) runs the tween on unscaled time, so it plays even
            // at a time scale of zero.
            MenuManager.AttemptOpen(activeMenu, true, false);
            (go.transform as RectTransform).anchoredPosition = startPos;
            (go.transform as RectTransform).DOAnchorPos(finalPos, 0.33f, false).SetEase(Ease.OutSine).OnComplete(() => {
                activeMenu.state = IMenu.State.Opened;
                if (InputFocusManager.currentManager.getCurrentMenu() == activeMenu) {
                    (activeMenu as InputFocusManager.IInputConsumer).InputEnable ();
                }

                if (openCallback != null) {
                    openCallback ();
                }
            }).SetUpdate(true);
        }

        public static void CloseWithOverlay(IMenu activeMenu, Vector2 finalPos, OnActionCallback closeCallback,
                                            float closeTime = 0.33f, bool fadeBg=true, bool enableSound=true)
        {
            GameObject menuOverlay = activeMenu.Overlay();
            GameObject menuWindow = activeMenu.Window();
            // The overlay fades over three quarters of closeTime, so the default 0.33 s gives
            // about 0.25 s, ending before the window slide does.
            if (menuOverlay != null & fadeBg)
            {
                FadeUtil.FadeOutBg(menuOverlay, closeTime * 0.75f, 0, 0.5f);
            }

			// State and input are switched off before the slide starts, so the menu ignores input
			// while it animates out; the pop, overlay deactivation and callback wait for the
			// tween's OnComplete.
			activeMenu.state = IMenu.State.Closing;
            (activeMenu as InputFocusManager.IInputConsumer).InputDisable ();
			(menuWindow.transform as RectTransform).DOAnchorPos(finalPos, closeTime, false).SetEase(Ease.InSine).OnComplete(() => {
                AttemptClose(activeMenu, false);

                if (menuOverlay != null) {
                    menuOverlay.gameObject.SetActive(false);
                }

				if (closeCallback != null) {
					closeCallback ();
				}
            }).SetUpdate(true);
        }

        public enum OpenEventKind
        {
            Show, Hide, Toggle
        }

        /// <summary>
        /// Show, Hide and Toggle map straight onto the menu's Open, Close and Toggle; any other
        /// value is ignored.
        /// </summary>
        public static void ProcessOpenRequest(IMenu menu, OpenEventKind ev) {
            switch (ev) {
            case OpenEventKind.Show:
                menu.Open();
                break;
            case OpenEventKind.Hide:
                menu.Close();
                break;
            case OpenEventKind.Toggle:
                menu.Toggle();
                break;
            }
        }
    }
}
