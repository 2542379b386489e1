/*
 * Renders a button hint in one of three modes (nothing, a keyboard key with a label, or a
 * controller sprite), combined with a visibility flag. The Set and ShowNone calls choose the mode,
 * and SetVisible sets the canvas group alpha. ShowHideElements uses both the mode and the flag to
 * decide whether the Image and the text are enabled.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorviVan.UI
{
    public class ButtonPressTooltipDisplay : MonoBehaviour
    {
        Image img;
        public TextMeshProUGUI textHint;
        public CanvasGroup canvasGroup;
        
        /// <summary>
        /// Starts true, so an initial SetVisible(true) returns early and leaves the canvas group
        /// alpha as authored.
        /// </summary>
        public bool currentlyVisible = true;
        
        public Sprite keyboardSprite;

        public Sprite currentSprite;

        enum Mode
        {
            None,
            Keyboard,
            Sprite,
        }
        
        Mode mode;

        void Awake()
        {
            img = GetComponent<Image>();
            StartCoroutine(DelayedRefresh());
        }

        /// <summary>
        /// Forces the TextMeshPro mesh to rebuild one frame after Awake.
        /// </summary>
        IEnumerator DelayedRefresh()
        {
            yield return null;
            textHint.ForceMeshUpdate();
        }

        void ShowHideElements()
        {
            // When hidden or in mode None both are disabled; otherwise the image always shows and
            // the text only in keyboard mode.
            if (!currentlyVisible || mode == Mode.None)
            {
                img.enabled = false;
                textHint.enabled = false;
            }
            else
            {
                img.enabled = true;
                textHint.enabled = mode == Mode.Keyboard;
            }
        }
        
        public void SetVisible(bool visible)
        {
            // Unchanged visibility is ignored, so the per-frame calls from ButtonPressTooltip cost
            // nothing.
            if (currentlyVisible == visible)
                return;
            
            currentlyVisible = visible;
            canvasGroup.alpha = visible ? 1 : 0;
            ShowHideElements();
        }
        
        // basically, hide everything and wait for a proper image to come
        public void ShowNone()
        {
            mode = Mode.None;
            ShowHideElements();
        }

        public void SetKeyWithText(string text)
        {
            mode = Mode.Keyboard;
            img.sprite = keyboardSprite;
            textHint.text = text;
            ShowHideElements();
        }

        public void SetKey(int keyCode, string text)
        {
            SetKeyWithText(text);
        }

        public void SetControllerButton(Sprite sprite)
        {
            mode = Mode.Sprite;
            currentSprite = sprite;
            img.sprite = sprite;
            ShowHideElements();
        }
    }
}
