/*
 * Fades an image through FadeUtil and counts fades whose alpha rises. canDisableFaderImage reports
 * true only when no such fade is in progress. The class also takes part in input focus, with empty
 * enable and disable hooks.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NorviVan
{
public class MultiUseFader : MonoBehaviour, InputFocusManager.IInputConsumer
{
    public Image faderImage;

    public Ease easing = Ease.Linear;


    int fadeOutCount = 0;

    public void SetColor(Color color)
    {
        faderImage.color = color;
    }

    public bool canDisableFaderImage()
    {
        return fadeOutCount == 0;
    }

    public void Fade(float initialAlpha, float finalAlpha, float time, bool blockClicks, UnityAction onFadeDone)
    {
        // A rising alpha, for example 0 to 1, counts as a fade-out. The completion callback
        // decrements the count with the same flag.
        bool fadeOut = initialAlpha < finalAlpha;
        fadeOutCount += (fadeOut ? 1 : 0);
        FadeUtil.FadeCanvasGroup(faderImage.gameObject, initialAlpha, finalAlpha, time, blockClicks, canDisableFaderImage, () => {
            fadeOutCount -= (fadeOut ? 1 : 0);
            onFadeDone?.Invoke();
        });
        faderImage.raycastTarget = blockClicks;
        faderImage.gameObject.SetActive(true);
        // Keeps the image's RGB and forces its own alpha to 1.
        faderImage.color = new Color(faderImage.color.r, faderImage.color.g, faderImage.color.b, 1);
    }

    public string GetId()
    {
        return "MultiUserFader";
    }

    public void InputEnable(bool firstTime) { }

    public void InputDisable(bool early = false) { }

    public int Group() { return 100; }
}
}
