using System.Collections;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.Localization;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Localization.Settings;
using UnityEngine.EventSystems;

using NorviVan;
using DG.Tweening;

public struct DisplayString
{
    public LocalizedString key;
    public float delay;
}

public static class Util
{
    public delegate bool BoolCallback();
    public delegate void VoidIndexedCallback(int index);
    public delegate void VoidCallback();
    public delegate void PostExpandCall();
    public static Color TRANSPARENT = new Color(0, 0, 0, 0);

    public static DisplayString MakeDisplayString(LocalizedString k, float _delay)
    {
        DisplayString c;
        c.key = k;
        c.delay = _delay;
        return c;
    }

    internal static Quaternion RandomAngle()
    {
        return Quaternion.Euler(0, 0, UnityEngine.Random.Range(0, 360));
    }

    public static IEnumerator IncreaseOverTimeFromPoint(GameObject obj, float ftime, Vector3 origin, bool unscaledTime, PostExpandCall p = null)
    {
        float currentTime = 0.0f;
        Vector3 startingScale = new Vector3(0, 0, 0);
        Vector3 targetScale = new Vector3(1, 1, 1);
        RectTransform r = obj.GetComponent<RectTransform>();
        Vector3  dest = r.position;

        while ((currentTime / ftime) <= 1f)
        {
            if (unscaledTime)
                currentTime += Time.unscaledDeltaTime;
            else
                currentTime += Time.deltaTime;

            obj.transform.localScale = Vector3.Lerp(startingScale, targetScale, Mathf.SmoothStep(0, 1, (currentTime / ftime)));
            r.position = Vector3.Lerp(origin, dest, Mathf.SmoothStep(0, 1, (currentTime / ftime)));

            yield return null;
        }
        if (p != null)
            p();
    }

    public static IEnumerator DecreaseOverTimeFromPoint(GameObject obj, float ftime, Vector3 origin, PostExpandCall p = null)
    {
        float currentTime = 0.0f;
        Vector3 startingScale = new Vector3(1, 1, 1);
        Vector3 targetScale = new Vector3(0, 0, 0);
        RectTransform r = obj.GetComponent<RectTransform>();
        Vector3 dest = r.position;

        while ((currentTime / ftime) <= 1f)
        {
            currentTime += Time.deltaTime;
            obj.transform.localScale = Vector3.Lerp(startingScale, targetScale, Mathf.SmoothStep(0, 1, (currentTime / ftime)));
            r.position = Vector3.Lerp(dest, origin, Mathf.SmoothStep(0, 1, (currentTime / ftime)));
            yield return null;
        }

        if (p != null)
            p();
    }

    public static IEnumerator MoveOverTime(GameObject obj, float ftime, Vector3 target, PostExpandCall p = null)
    {
        float currentTime = 0.0f;
        Vector3 startingScale = new Vector3(1, 1, 1);
        Vector3 targetScale = new Vector3(0, 0, 0);
        RectTransform r = obj.GetComponent<RectTransform>();
        Vector3 dest = r.position;

        while ((currentTime / ftime) <= 1f)
        {
            currentTime += Time.deltaTime;
            r.position = Vector3.Lerp(dest, target, Mathf.SmoothStep(0, 1, (currentTime / ftime)));
            yield return null;
        }

        if (p != null)
            p();
    }

    public static void ShuffleList<T>(ref List<T> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            T temp = list[i];
            int randomIndex = UnityEngine.Random.Range(i, list.Count);
            list[i] = list[randomIndex];
            list[randomIndex] = temp;
        }
    }

    public static List<int> FillIndexList(int amount)
    {
        List<int> l = new List<int>();
        for (var i = 0; i < amount; i++)
        {
            l.Add(i);
        }

        return l;
    }

    public static IEnumerator ExpandText(Text text, Color targetColor, Vector3 targetScale, float expandTime, float shrinkTime, bool unscaledTime)
    {
        Color initialColor = text.color;
        Vector3 initialScale = text.transform.localScale;

        float t = 0f;
        while (t < expandTime)
        {
            if (unscaledTime)
                t += Time.unscaledDeltaTime;
            else
                t += Time.deltaTime;

            text.color = Color.Lerp(initialColor, targetColor, Mathf.SmoothStep(0, 1, t / expandTime));
            text.transform.localScale = Vector3.Lerp(initialScale, targetScale, Mathf.SmoothStep(0, 1, t / expandTime));
            yield return null;
        }

        t = 0f;
        while (t < shrinkTime)
        {
            if (unscaledTime)
                t += Time.unscaledDeltaTime;
            else
                t += Time.deltaTime;

            text.color = Color.Lerp(initialColor, targetColor, Mathf.SmoothStep(1, 0, t / shrinkTime));
            text.transform.localScale = Vector3.Lerp(initialScale, targetScale, Mathf.SmoothStep(1, 0, t / shrinkTime));
            yield return null;
        }
        yield break;
    }

    public static IEnumerator Rescale(GameObject obj, Vector3 finalScale, float time)
    {
        Vector3 startScale = obj.transform.localScale;

        float t = 0f;
        while (t < time)
        {
            t += Time.deltaTime;
            obj.transform.localScale = Vector3.Lerp(startScale, finalScale, Mathf.SmoothStep(0, 1, t / time));
            yield return null;
        }
        obj.transform.localScale = finalScale;
    }

    public static float ClampUntrusted(float v, float minv, float maxv, float defaultValue)
    {
        if (float.IsNaN(v))
            return defaultValue;
        else return Mathf.Clamp(v, minv, maxv);
    }

    //Caution when using this for objects with RectTransform, it's safer to use localPosition
    public static void ReturnAllChildren(Transform parent)
    {
        Transform child;
        for (var i = (parent.childCount - 1); i >= 0; i--)
        {
            child = parent.GetChild(i);
            child.SetParent(null);
            IxnenexPoolManager.Return(child.gameObject);
        }
    }

    public static void ReturnAllChildrenOfType<T>(Transform parent)
    {
        Transform child;
        for (var i = (parent.childCount - 1); i >= 0; i--)
        {
            child = parent.GetChild(i);
            if (child.GetComponent<T>() != null)
            {
                child.SetParent(null);
                IxnenexPoolManager.Return(child.gameObject);
            }
        }
    }

    public static int RandomSign()
    {
        return (UnityEngine.Random.value < 0.5) ? 1 : -1;
    }

    public static List<int> RandomEvenDistribution(int amount, int maxNotIncluded)
    {
        List<int> list = new List<int>();
        int maxStep = maxNotIncluded / amount;
        int current = UnityEngine.Random.Range(0, maxNotIncluded);

        for (var i = 0; i < amount; i++)
        {
            list.Add(UnityEngine.Random.Range(current, current + maxStep) % maxNotIncluded);
            current += maxStep;

            if (current >= maxNotIncluded)
            {
                current = current % maxNotIncluded;
            }
        }
        return list;
    }

    public struct DistanceWeight
    {
        public float distanceMax;
        public float distanceMin;
        public float weight;

        public DistanceWeight(float _dMax, float _dMin, float _weight)
        {
            distanceMax = _dMax;
            distanceMin = _dMin;
            weight = _weight;
        }
    }

    public static Vector2 RandomWeightedCoordinateDistributionAmongPoints(List<Vector2> pointList, List<DistanceWeight> distanceWeights, Vector2 centerPoint)
    {
        float sumWeight = 0;

        for (var i = 0; i < distanceWeights.Count; i++)
        {
            sumWeight += distanceWeights[i].weight;
        }

        float choose = UnityEngine.Random.Range(0, sumWeight);
        float rightWeight = 0;
        int index = -1;

        do
        {
            index += 1;
            rightWeight += distanceWeights[index].weight;
        } while (choose > rightWeight);

        float minD = distanceWeights[index].distanceMin;
        float maxD = distanceWeights[index].distanceMax;

        ShuffleList<Vector2>(ref pointList);
        for (var i = 0; i < pointList.Count; i++)
        {
            float dist = Vector2.Distance(pointList[i], centerPoint);

            if (dist <= maxD && dist >= minD)
            {
                return pointList[i];
            }
        }

        return pointList[UnityEngine.Random.Range(0, pointList.Count)];
    }

    public static int GetRandomWeightedIndex(int[] weights)
    {
        // Get the total sum of all the weights.
        int weightSum = 0;
        for (int i = 0; i < weights.Length; ++i)
        {
            weightSum += weights[i];
        }

        // Step through all the possibilities, one by one, checking to see if
        // each one is selected.
        int index = 0;
        int lastIndex = weights.Length - 1;
        while (index < lastIndex)
        {
            // Do a probability check with a likelihood of weights[index] / weightSum.
            if (UnityEngine.Random.Range(0, weightSum) < weights[index])
            {
                return index;
            }

            // Remove the tested item from the sum of total untested weights and try again.
            weightSum -= weights[index++];
        }

        // No other item was selected, so return very last index.
        return index;
    }

    public static T RandomElement<T>(this IReadOnlyList<T> list, T defaultValue = default)
    {
        return
            (list.Count == 0)
            ? defaultValue
            : list[UnityEngine.Random.Range(0, list.Count)];
    }

    public static T GetRandom<T>(this IReadOnlyList<T> list)
    {
        return RandomElement(list, default);
    }

    // Copy of the array with each element cloned; null stays null.
    public static T[] CloneArrayConent<T>(T[] array) where T : ICloneable
    {
        return array == null ? null : Array.ConvertAll(array, item => (T)item?.Clone());
    }

    [Conditional("UNITY_EDITOR")]
    public static void DebugLog(string str)
    {
#if UNITY_EDITOR
        Debug.Log(str);
#endif
    }

    [Conditional("UNITY_EDITOR")]
    public static void DebugError(string str)
    {
#if UNITY_EDITOR
        Debug.LogError(str);
#endif
    }

    [Conditional("UNITY_EDITOR")]
    public static void DebugWarning(string str)
    {
#if UNITY_EDITOR
        Debug.LogWarning(str);
#endif
    }

    public static void DebugSelectedObject()
    {
        var obj = EventSystem.current.currentSelectedGameObject;
        Debug.Log("Current selected object " + obj, obj);
    }

    public static float SqrtEvenSidedTriangle(float side)
    {
        return Mathf.Sqrt(side * side * 2f);
    }

    public static void AddEventTriggerListener(EventTrigger trigger, EventTriggerType eventType, VoidCallback callback)
    {
        if (callback == null)
        {
            return;
        }
        var eventTrigger = new EventTrigger.Entry();
        eventTrigger.eventID = eventType;
        eventTrigger.callback = new EventTrigger.TriggerEvent();
        eventTrigger.callback.AddListener(data => callback());
        trigger.triggers.Add(eventTrigger);
    }

    public static void SortTwo(ref int x1, ref int x2)
    {
        if (x1 > x2)
        {
            int buf = x2;
            x2 = x1;
            x1 = buf;
        }
    }

    public static void ScrollGamepad(ScrollRect scrollRect, float scrollDir, float scrollSpeed)
    {
        float yNorm = scrollRect.normalizedPosition.y - (scrollSpeed * Time.deltaTime * scrollDir);

        if (yNorm < 0)
            yNorm = 0;

        else if (yNorm > 1)
            yNorm = 1;

        scrollRect.normalizedPosition = new Vector2(0, yNorm);
    }

    public static void ScrollDown(ScrollRect scrollableRect, float amount = 0.1f)
    {
        scrollableRect.normalizedPosition = new Vector2(0, Mathf.Max(0, scrollableRect.normalizedPosition.y - amount));
    }

    public static void ScrollUp(ScrollRect scrollableRect, float amount = 0.1f)
    {
        scrollableRect.normalizedPosition = new Vector2(0, Mathf.Min(1, scrollableRect.normalizedPosition.y + amount));
    }

    public static uint GetUnixTimestamp()
    {
        return (uint)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;
    }

    public static void ReturnToPool(List<GameObject> list)
    {
        foreach (var o in list)
        {
            IxnenexPoolManager.Return(o);
        }

        list.Clear();
    }

    //Takes in a path and replaces all wrong slashes with the correct one, in C# both are supported so always use "/" please
    public static string FilterFilePath(string path)
    {
        if (System.IO.Path.DirectorySeparatorChar == '/')
            return path.Replace('\\', '/');
        else return path.Replace('/', '\\');
    }

    static IEnumerator WaitAndRun(YieldInstruction delay, System.Action action)
    {
        yield return delay;
        action.Invoke();
    }

    static IEnumerator WaitAndRun(IEnumerator delay, System.Action action)
    {
        yield return delay;
        action.Invoke();
    }

    //Generally some issue with cached WaitForEndOfFrame seems to be setting them to NULL after a scene load, hence avoiding using one here unless we first cache a new one.
    public static IEnumerator DelayFrames(int count)
    {
        for (var i = 0; i < count; i++)
            yield return null;
    }

    public static Coroutine RunAfter(MonoBehaviour target, YieldInstruction delay, System.Action action)
    {
        return target.StartCoroutine(WaitAndRun(delay, action));
    }

    public static Coroutine RunAfter(MonoBehaviour target, float delay, System.Action action)
    {
        return target.StartCoroutine(WaitAndRun(new WaitForSeconds(delay), action));
    }

    public static Coroutine RunAfterRealtime(MonoBehaviour target, float delay, System.Action action)
    {
        return target.StartCoroutine(WaitAndRun(new WaitForSecondsRealtime(delay), action));
    }

    public static Coroutine RunNext(MonoBehaviour target, System.Action action)
    {
        return target.StartCoroutine(WaitAndRun((IEnumerator)null, action));
    }

    public static Coroutine RunAFterFrames(MonoBehaviour target, int count, System.Action action)
    {
        return target.StartCoroutine(WaitAndRun(DelayFrames(count), action));
    }

    public static Color MakeTransparent(this Color baseColor)
    {
        return new Color(baseColor.r, baseColor.g, baseColor.b, 0);
    }

    public static float EaseInSquare(float num) { return num * num; }
    public static float EaseOutSquare(float num) { return 1 - Mathf.Pow(1 - num, 2); }
    public static float EaseInQuart(float num) { return num * num * num * num; }
    public static float EaseOutQuart(float num) { return 1 - Mathf.Pow(1 - num, 4); }

    public static List<T> CloneListConent<T>(List<T> array) where T : ICloneable
    {
        if (array == null)
        {
            return null;
        }
        List<T> ret = new List<T>(array);
        for (int i = 0; i < ret.Count; ++i)
        {
            ret[i] = (T)ret[i]?.Clone();
        }
        return ret;
    }
}
