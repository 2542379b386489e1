/*
 * Animates a number in a text field from its shown value toward a target over fillTime seconds,
 * eased with SmoothStep. SetValue sets the target and, when idle, starts the countdown in
 * lastTime. Update lowers lastTime each frame and writes the eased value. When the countdown runs
 * out, Update snaps to the target and runs the pending callback once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace NorviVan.UI
{
    public class AnimatedTextIncrease : MonoBehaviour
    {
        /// <summary>
        /// Differs from currentVal's initial 0, so the first RefreshText writes the text.
        /// </summary>
        private int displayedValue = -123;

        private int currentVal;
        private int initialVal;
        private int value;

        public TMP_Text text;
        public bool unscaledTime = true;
        private string prefix = "";
        public void SetPrefix(string _prefix, bool _unscaledTime)
        {
            prefix = _prefix;
            unscaledTime = _unscaledTime;
        }

        public float fillTime = 0.25f;
        private float lastTime;
        

        private OnDoneCallback cb;

        void Update()
        {
            if (lastTime > 0)
            {
                // Unscaled time keeps the count running while Time.timeScale is 0.
                if (unscaledTime)
                {
                    lastTime -= Time.unscaledDeltaTime;
                    
                }
                else
                {
                    lastTime -= Time.deltaTime;
                }

                if (lastTime <= 0)
                {
                    currentVal = value;
                    if (cb != null)
                    {
                        cb();
                        cb = null;
                    }
                    
                    RefreshText();
                    return;
                }

               
                // t runs from 1 down to 0, easing from initialVal to value: going from 0 to 100
                // with half the time left, t is 0.5 and the text shows 50.
                currentVal = (int)Mathf.SmoothStep(value, initialVal, lastTime / fillTime);
                
                RefreshText();
            }
        }

        void RefreshText(bool force=false)
        {
            if (force || displayedValue != currentVal)
            {
                text.text = prefix + currentVal;
                displayedValue = currentVal;
            }
        }

        public void SetInstantValue(int val)
        {
            value = val;
            currentVal = val;
            initialVal = val;
             RefreshText();
        }

        public bool SetValue(int val)
        {
            if (value == val)
                return false;
            var lastValue = val;
            value = val;
            
            // When idle, the new animation starts from the number currently shown, not from the
            // old target.
            if (lastTime<=0)
            {
                lastTime = fillTime;
                initialVal = currentVal;
            }else if (Math.Abs(val-lastValue)>Math.Abs(lastValue-initialVal))
            {
                initialVal = lastValue;
                lastTime = fillTime;
            }
            
            RefreshText();
            return true;
        }

        public void SetValue(int val, OnDoneCallback onDoneCb)
        {
            // An unchanged target with no animation running calls back at once; otherwise the
            // callback replaces any pending one and runs when the animation ends.
            if (!SetValue(val) && lastTime <= 0)
            {
                if (onDoneCb != null)
                    onDoneCb();
                return;
            }
            cb = onDoneCb;
        }

        public void AddValue(int val)
        {
            SetValue(value + val);
        }

        public delegate void OnDoneCallback();
    }
}
