/*
 * Keeps one queue of inactive instances per prefab, keyed by the prefab's instance ID, and reuses
 * them before instantiating new ones. Create dequeues or instantiates, records which prefab each
 * handed-out instance came from, then places it. Return uses that record to enqueue and deactivate
 * the object. Objects not obtained from Create are refused. While TurnOff is in effect, Create
 * yields null and Return yields false. All static calls act on the singleton reached through
 * activePool.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

// A recreation of a simple pooling resource system that takes in a prefab and a MonoBehaviour type as a component to collect.
// Note: GetComponent is slow, so it's better to create objects from prefab instances themselves.

public class IxnenexPoolManager : SingletonTemplate<IxnenexPoolManager>
{
    static public IxnenexPoolManager activePool { get => instance; }

    bool turnedOn = true;

    /// <summary>
    /// Prefab instance ID mapped to its queue of inactive instances.
    /// </summary>
    Dictionary<int, Queue<GameObject>> pooledObjects = new Dictionary<int, Queue<GameObject>>();
    /// <summary>
    /// Handed-out instance ID mapped to its prefab's ID. An entry exists only while the object is
    /// out of the pool.
    /// </summary>
    Dictionary<int, int> retrievedObjectKeys = new Dictionary<int, int>();

    static public T Create<T>(T prefab, Vector3 position, Quaternion rotation, Transform parent = null) where T : Component
    {
        if (prefab.gameObject != null)
        {
            // The null-conditional covers Create returning null when the pool is turned off.
            return Create(prefab.gameObject, position, rotation, parent)?.GetComponent<T>();
        }

        return default(T);
    }

    static public T Create<T>(T prefab) where T : Component => Create(prefab, Vector3.zero, Quaternion.identity);

    public static GameObject Create(GameObject prefab) => Create(prefab, Vector3.zero, Quaternion.identity);

    static public void TurnOff()
    {
        activePool.turnedOn = false;
    }

    public static GameObject CreateAndRescale(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject instance = Create(prefab, position, rotation);

        if (instance != null)
        {
            // Forces unit local scale after placement, whatever the pooled or prefab scale was.
            instance.transform.localScale = Vector3.one;
        }

        return instance;
    }

    public static GameObject Create(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null)
    {
        if (!activePool.turnedOn)
            return null;

        int instanceID = prefab.GetInstanceID();
        GameObject instance = null;

        Queue<GameObject> queue = null;

        if (!activePool.pooledObjects.TryGetValue(instanceID, out queue))
        {
            queue = new Queue<GameObject>();
            activePool.pooledObjects.Add(instanceID, queue);
        }

        // Drops queued instances that were destroyed while pooled; Unity's == null is true for
        // them.
        while (queue.Count > 0 && queue.Peek() == null)
            queue.Dequeue();

        if (queue.Count > 0)
        {
            instance = queue.Dequeue();
            // worldPositionStays is false, and objects without a parent go under the pool's own
            // transform.
            instance.transform.SetParent(parent != null ? parent : activePool.transform, false);
            instance.SetActive(true);
        }
        else
        {
            instance = Instantiate(prefab, parent != null ? parent : activePool.transform);
        }

        // Dictionary.Add throws if this instance ID is already recorded. Return removes the entry,
        // so each instance is out at most once.
        activePool.retrievedObjectKeys.Add(instance.GetInstanceID(), instanceID);

        // Position and rotation are local to an explicit parent, otherwise world space.
        if (parent != null)
        {
            instance.transform.localPosition = position;
            instance.transform.localRotation = rotation;
        }
        else
        {
            instance.transform.position = position;
            instance.transform.rotation = rotation;
        }

        return instance;
    }

    static public bool Return(GameObject obj)
    {
        //Necessary while Unity throws errors with MonoBehaviour editor code running while in play mode for some reason.
        if (currentInstance == null || activePool == null || activePool?.turnedOn == false)
            return false;

        int instanceID = obj.GetInstanceID();

        // Returns false for objects not handed out by Create or already returned.
        if (activePool.retrievedObjectKeys.ContainsKey(instanceID))
        {
            int key = activePool.retrievedObjectKeys[instanceID];
            activePool.retrievedObjectKeys.Remove(instanceID);
            activePool.pooledObjects[key].Enqueue(obj);
            obj.SetActive(false);

            return true;
        }

        else return false;
    }

    static void Clear()
    {
        // Empties every queue and the prefab map without destroying the queued objects.
        // retrievedObjectKeys is left as is.
        foreach (var keyvalue in activePool.pooledObjects)
        {
            keyvalue.Value.Clear();
        }

        activePool.pooledObjects.Clear();
    }
}
