/*
 * Fades the screen in when the object wakes: through Util.RunAfter, Fader fades from 1 to 0 over
 * time seconds, then clears SceneSwitcher's switching flag and raises onDone.
 */
using Febucci.UI;


using MyBox;

using UnityEngine;
using UnityEngine.Events;

namespace NorviVan.UI
{
    public class InitialFade : MonoBehaviour
    {
        public float time = 0.3f;

        public UnityEvent onDone;

        private void Awake()
        {
            Util.RunAfter(this,null,() =>{
                Fader.instance.Fade(1, 0, time, true, false, () => {
                    SceneSwitcher.instance.switching = false;
                    if (onDone != null)
                    {
                        onDone.Invoke();
                    }
                });
            });
        }
    }
}
