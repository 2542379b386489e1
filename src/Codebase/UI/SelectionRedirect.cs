/*
 * Overrides directional UI navigation from a Selectable. On a move event, OnMove picks that
 * direction's Redirection and a navigation style, then MoveInRedirection may set the event's
 * selected object. When the style handles the move, the event's direction and vector are cleared.
 * Any handler that reads the event afterwards then sees no movement. SelectableHelpers separately
 * maps a move direction to Unity's built-in neighbour lookups.
 */
using System.Linq;

using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Rewired;

namespace NorviVan.UI {
    internal static class SelectableHelpers {
        /// <summary>
        /// Returns null for a missing selectable or event, and for MoveDirection.None, which falls
        /// to the default case.
        /// </summary>
        public static Selectable GetDefaultMoveTarget(Selectable from, AxisEventData ev) {
            if (!from || ev == null) return null;

            switch (ev.moveDir) {
                case MoveDirection.Left: return from.FindSelectableOnLeft();
                case MoveDirection.Right: return from.FindSelectableOnRight();
                case MoveDirection.Up: return from.FindSelectableOnUp();
                case MoveDirection.Down: return from.FindSelectableOnDown();
                default: return null;
            }
        }
    }

    /// Defines movement that happens when you hit edges of a UI object.
    /// Useful for keeping well-behaved nav when switching between tabs; you can
    /// just set left/right and the tab window won't keep updating the object
    /// you target.
    [RequireComponent(typeof(Selectable))]
    [Blackjack.Documentable("UI")] public class SelectionRedirect:
        MonoBehaviour,
            IMoveHandler
    {
        /// <summary>
        /// BetterNav, Object and Unity each look for a target, while None swallows the move without
        /// selecting anything.
        /// </summary>
        public enum NavStyle {
            // Semi-broken Default for when you're in containers and randomly
            // will try to navigate out of them.
            BetterNav,

            // Disable the behavior
            None,

            // Our object
            Object,

            // Use Unity's behavior
            Unity
        }

        [System.Serializable]
        public struct Redirection {
            public NavStyle style;
            public Selectable target;
        }

        /// <summary>
        /// Any value other than None overrides every direction's own style. None here means each
        /// Redirection's style is used.
        /// </summary>
        public NavStyle commonStyle;

        public Redirection left;
        public Redirection right;
        public Redirection up;
        public Redirection down;

        void OnEnable() {
        }

        public void OnMove(AxisEventData eventData) {
            // Ignores the event while this component is disabled or when it carries no direction.
            if (!this.enabled || eventData.moveDir == MoveDirection.None) return;

            Vector2 dir = Vector2.zero;

            Redirection redirection = default(Redirection);
            switch (eventData.moveDir) {
                case MoveDirection.Left:
                    dir = Vector2.left;
                    redirection = left;
                    break;
                case MoveDirection.Up:
                    dir = Vector2.up;
                    redirection = up;
                    break;
                case MoveDirection.Right:
                    dir = Vector2.right;
                    redirection = right;
                    break;
                case MoveDirection.Down:
                    dir = Vector2.down;
                    redirection = down;
                    break;
                default:
                    return;
            }

            // Example: with commonStyle None and left.style Object, a left move selects
            // left.target. With commonStyle Unity, every direction uses Unity's search and the
            // targets are ignored.
            if (MoveInRedirection(redirection, dir, commonStyle != NavStyle.None ? commonStyle : redirection.style, eventData)) {
                eventData.moveDir = MoveDirection.None;
                eventData.moveVector = Vector2.zero;
            }
        }

        /// <summary>
        /// Returns true whenever the style is known, even if no usable target is found, so the move
        /// is swallowed and the selection stays put. Only an unknown style returns false and leaves
        /// the event untouched.
        /// </summary>
        bool MoveInRedirection(Redirection redirection, Vector2 dir, NavStyle navStyle, AxisEventData eventData) {
            switch (navStyle) {
                case NavStyle.BetterNav:
                    // Searches from this object's RectTransform in the move direction. The result
                    // is used only if it is active and interactable.
                    var newTarget = BetterSelection.FindSelectable(this.transform as RectTransform, dir);
                    if (newTarget != null && newTarget.IsActive() && newTarget.interactable)
                        eventData.selectedObject = newTarget.gameObject;
                    return true;
                case NavStyle.None:
                    return true;
                case NavStyle.Object:
                    var target = redirection.target;
                    if (target != null && target.IsActive() && target.interactable)
                        eventData.selectedObject = target.gameObject;
                    return true;
                case NavStyle.Unity: {
                    // Uses Unity's position-based search along dir from this object's Selectable,
                    // which RequireComponent keeps present.
                    var newTarget2 = GetComponent<Selectable>().FindSelectable(dir);
                    if (newTarget2 != null && newTarget2.IsActive() && newTarget2.interactable)
                        eventData.selectedObject = newTarget2.gameObject;
                    return true;
                }
                default:
                    return false;
            }
        }
    }
}
