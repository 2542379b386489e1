/*
 * Logs each time the object becomes enabled, passing it as context.
 */
using UnityEngine;

public class DebugDisable : MonoBehaviour
{
    void OnDisable()
    {
    }

    void OnEnable()
    {
        Debug.Log("Enable", gameObject);
    }
}
