using UnityEngine;
using UnityEngine.Events;

namespace NorviVan {
    /// <summary>
    /// This object is responsible for fade 
    /// </summary>
    
    public class Fader : PersistentSingleton<Fader> {
        /// <summary>
        /// Optional indicator that is activated while the object is fading in and deactivated while the object is fading out.
        /// </summary>
        public GameObject loadingIndicator;
        /// <summary>
        /// The graphic that is responsible for the fade effect.
        /// </summary>
        public MultiUseFader targetFader;

        /// <summary>
        /// Lets a serialized UnityEvent be used as the callback. A null event is tolerated.
        /// </summary>
        public void FadeUnityEvent(float initialAlpha, float finalAlpha, float time, bool blockClicks, bool loading, UnityEvent onFadeDone) {
            Fade(initialAlpha, finalAlpha, time, blockClicks, loading, () => onFadeDone?.Invoke());
        }
        /// <summary>
        /// loadingIndicator is optional. targetFader must be assigned, because it is called without
        /// a null check.
        /// </summary>
        public void Fade(float initialAlpha, float finalAlpha, float time, bool blockClicks, bool loading, UnityAction onFadeDone) {
            if (loadingIndicator != null) {
                loadingIndicator.SetActive(loading);
            }
            targetFader.Fade(initialAlpha, finalAlpha, time, blockClicks, onFadeDone);
        }
    }
}
