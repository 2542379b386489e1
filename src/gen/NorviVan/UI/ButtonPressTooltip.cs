/*
 * Shows which input is bound to a Rewired action for one player, through the
 * ButtonPressTooltipDisplay on the same object. Awake resolves the player and looks the action up
 * by name. Refresh sets visibility and then content; it runs from Start, from later re-enables,
 * and whenever a controller change is reported for player pNum. Keyboard bindings appear as a key
 * image with the key's name and other controllers as a sprite from spriteAtlas. Update re-checks
 * only visibility each frame.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Integration.UnityUI;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    [RequireComponent(typeof(ButtonPressTooltipDisplay))]
    public class ButtonPressTooltip : MonoBehaviour
    {
        public int pNum;
        public string actionName;
        public AxisRange range;
        public UnityEngine.U2D.SpriteAtlas spriteAtlas;
        
        /// <summary>
        /// When set, ShouldDisplay skips the profile hint setting and the outline style check.
        /// </summary>
        public bool ignoreDisplaySettings;
        
        [Header("Interactions")]
        public bool hideUnselected;

        /// <summary>
        /// Used with hideUnselected: the hint shows only while the EventSystem's current selection
        /// is exactly this object.
        /// </summary>
        public GameObject selectionTarget;

        /// <summary>
        /// If assigned, the hint hides whenever this Selectable is not interactable.
        /// </summary>
        public Selectable hideWhenDisabled;
        
        [NonSerialized]
        public InputAction action;
        
        Player player;

        ButtonPressTooltipDisplay display;

        /// <summary>
        /// Display names that replace Rewired's element name for specific keys.
        /// </summary>
        private static readonly Dictionary<KeyCode, string> alternativeKeyNames = new Dictionary<KeyCode, string>()
        {
            { KeyCode.Return, "Enter" },
        };

        void Awake()
        {
            display = GetComponent<ButtonPressTooltipDisplay>();

            // On first Awake the player is unset, so action is cleared to force the lookup below.
            if (player == null)
            {
                player = ReInput.players.GetPlayer(pNum);
                action = null;
            }

            if (action == null || action.name != actionName)
            {
                action = ReInput.mapping.GetAction(actionName);
                // An empty actionName leaves action null without logging, and RefreshContent then
                // shows nothing.
                if (action == null && actionName != "")
                {
                    Debug.LogError($"Action \"{actionName}\" not found for player {pNum}", this);
                }
            }
        }

        /// <summary>
        /// OnEnable runs before Start on first activation, so the first Refresh is left to Start.
        /// </summary>
        bool started;
        
        void Start()
        {
            started = true;
            Refresh();
        }

        void OnEnable()
        {
            ObserverEngineScene.Events.AddListener<ControllerEngine.ControllerChangedEvent>(OnControllerTypeChangeEvent);
            // Later re-enables refresh at once, because controller changes made while disabled
            // were not heard once OnDisable removed the listener.
            if (started)
                Refresh();
        }

        void OnDisable()
        {
            // The null-conditional call skips removal when EventsDontCreate is null.
            ObserverEngineScene.EventsDontCreate?.RemoveListener<ControllerEngine.ControllerChangedEvent>(OnControllerTypeChangeEvent);
        }

        /// <summary>
        /// Refresh the contents of the hint display.
        /// This will find out what image or text to show based on the action's mapping.
        /// </summary>
        void RefreshContent()
        {
            if (action == null)
            {
                display.ShowNone();
                return;
            }
            
            var pole = Pole.Positive;
            // Only a Negative range reads the negative pole; every other range uses the positive
            // binding.
            if (range == AxisRange.Negative)
            {
                pole = Pole.Negative;
            }
                
            var map = ControllerMappings.GetActionMap(player, action, pole);

            if (map == null)
            {
                display.ShowNone();
                return;
            }
            
            // Keyboard keys show as text: Return appears as Enter, and any other key keeps its
            // element identifier name.
            if (map.controllerMap.controllerType == ControllerType.Keyboard)
            {
                var str = map.elementIdentifierName;
                str = alternativeKeyNames.GetValueOrDefault(map.keyCode, str);
                display.SetKeyWithText(str);
            }
            else if (ControllerMappings.GetControllerImages(map, out var mapping, out var desc))
            {
                // The sprite is looked up in the atlas by the name the image description gives for
                // this range.
                var sprite = spriteAtlas.GetSprite(desc.GetImage(range));
                display.SetControllerButton(sprite);
            }
            else
            {
                // Controllers with no image data show nothing.
                display.ShowNone();
            }
        }
        
        void Refresh()
        {
            display.SetVisible(ShouldDisplay());
            RefreshContent();
        }

        void OnControllerTypeChangeEvent(object sender, ControllerEngine.ControllerChangedEvent ev)
        {
            // Events for other players are ignored.
            if (ev.playerNum == pNum)
            {
                Refresh();
            }
        }
        
        bool ShouldDisplay()
        {
            if (!ignoreDisplaySettings)
            {
                // Both the profile's button-hint setting and the controller engine's outline style
                // must be on.
                if (!Profile.GetSettings().ShowButtonHints || !SingletonTemplate<ControllerEngine>.instance.UseGamepadKeyboardOutlineStyle)
                    return false;
            }

            // With no selectionTarget assigned, hideUnselected has no effect.
            if (hideUnselected && selectionTarget != null && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != selectionTarget)
            {
                return false;
            }

            if (hideWhenDisabled != null && !hideWhenDisabled.IsInteractable())
            {
                return false;
            }

            return true;
        }
        
        void Update()
        {
            // Only visibility is polled, since selection and interactability change without any
            // event; content waits for Refresh.
            display.SetVisible(ShouldDisplay());
        }
    }
}
