/*
 * Extension helpers that return a transform's immediate children or the components on them,
 * without searching deeper.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TransformExtensions
{
    public static List<Transform> GetDirectChildren(this Transform transform)
    {
        // Returns null rather than an empty list when there are no children, so callers must
        // check.
        if (transform.childCount == 0) return null;

        List<Transform> l = new List<Transform>();
        foreach (Transform t in transform)
        {
            l.Add(t);
        }

        return l;
    }

    public static List<D> GetDirectChildrenComponents<D>(this Transform transform)
        where D : MonoBehaviour
    {

        List<Transform> list = transform.GetDirectChildren();
        List<D> components = new List<D>();

        // Unlike GetDirectChildren, this always returns a list, empty when there are no children.
        if (list == null)
            return components;

        foreach (Transform g in list)
        {
            // Takes every D on each child, possibly several per child, and nothing from
            // grandchildren.
            D[] comp = g.GetComponents<D>();
            components.AddRange(comp);
        }

        return components;
    }
}
