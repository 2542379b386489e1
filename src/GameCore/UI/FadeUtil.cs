using System;
using DG.Tweening;
using UnityEngine;

namespace NorviVan
{
public static class FadeUtil
{
    static CanvasGroup GetCanvasGroup(GameObject obj)
    {
        var group = obj.GetComponent<CanvasGroup>();
        return group != null ? group : obj.AddComponent<CanvasGroup>();
    }

    // Fade the object's canvas group; once faded out it is disabled if canDisable allows it
    public static void FadeCanvasGroup(GameObject obj, float initialAlpha, float finalAlpha, float time, bool blockClicks,
        Func<bool> canDisable, Action onDone)
    {
        var group = GetCanvasGroup(obj);
        group.alpha = initialAlpha;
        group.blocksRaycasts = blockClicks;
        group.DOFade(finalAlpha, time).SetUpdate(true).OnComplete(() => {
            if (finalAlpha <= 0f && canDisable())
                obj.SetActive(false);
            onDone?.Invoke();
        });
    }

    // Fade a menu's background overlay from startAlpha to targetAlpha
    public static void FadeOutBg(GameObject bg, float time, float targetAlpha, float startAlpha = 0f)
    {
        var group = GetCanvasGroup(bg);
        group.alpha = startAlpha;
        group.DOFade(targetAlpha, time).SetUpdate(true);
    }
}
}
