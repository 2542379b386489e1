using UnityEngine;

namespace NorviVan {
    /// <summary>
    /// Inherit from this class to create an object which will not be destroyed when changing scenes and will always be accessible with it's instance field.
    /// </summary>
    public class PersistentSingleton<T> : SingletonTemplate<T> where T : PersistentSingleton<T> {
        protected override void Awake() {
            base.Awake();
            // Only the surviving instance is kept. Unity's DontDestroyOnLoad needs a root object,
            // so it is unparented first.
            if (instance == this) {
                transform.SetParent(null, false);
                DontDestroyOnLoad(gameObject);
            }
        }
    }
}
