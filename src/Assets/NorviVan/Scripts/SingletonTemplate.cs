using UnityEngine;

// Creates a singleton with the capability of programming instantiation actions for the Awake() Monobehaviour
// processes in cooperation with child overrides
// If you need to reset the singleton for any reason (e.x. scene change)
// Create a static setter taking in the type of that singleton, set it to current, however don't forget to set isQuitting to prevent weird
// calls while exiting the game.

// Also inherited classes will have to have their own singleton instances.
public class SingletonTemplate<T> : MonoBehaviour where T : SingletonTemplate<T>
{
    protected static T currentInstance;
    private static bool isQuitting = false;

    public static T instance
    {
        get
        {
            // Returning null during quit or outside play mode avoids creating a new GameObject
            // during teardown.
            if (isQuitting || !Application.isPlaying)
                return null;

            if (currentInstance == null)
            {
                // Reuses an instance already in the scene before creating a fresh GameObject named
                // after the type.
                currentInstance = FindObjectOfType<T>();
                if (currentInstance == null)
                    currentInstance = new GameObject(typeof(T).Name).AddComponent<T>();
            }
            return currentInstance;
        }
    }

    //Virtual Awake() that uses the base's Awake as singletone setup and virtual ones can specify their own instantiation procedures
    protected virtual void Awake()
    {
        if (currentInstance == null)
            currentInstance = (T)this;

        // A duplicate destroys its whole GameObject, so a singleton should not share an object
        // with other needed components.
        if (currentInstance != null && this != currentInstance)
        {
            var cachedObject = gameObject;
            Destroy(this);
            Destroy(cachedObject);
        }

        Application.quitting += OnApplicationQuitting;
    }

    protected virtual void OnDestroy()
    {
        // Only the active instance clears the static, so destroying a duplicate leaves it intact.
        if (this.Equals(currentInstance))
            currentInstance = null;

        Application.quitting -= OnApplicationQuitting;
    }

    protected virtual void OnApplicationQuitting()
    {
        isQuitting = true;
    }
}
