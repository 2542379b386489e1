
/*
 * Holds the timing and lifecycle shared by every hint component. StartShow runs a cancellable
 * before-show dispatch, then shows through the subclass's ShowHint either at once or after a
 * realtime delay. EndShow cancels a pending delay and hands the shown hint back to the engine. The
 * hint field is set by subclasses in ShowHint and cleared here, so each component tracks at most
 * one tooltip of its own.
 */
using NorviVan;
using NorviVan.UI;

using System.Collections;

using UnityEngine;
using UnityEngine.EventSystems;

/**
 * Hint base, that shows tooltip via subclass
 */
public abstract class UIHintBase : MonoBehaviour
{
    /// <summary>
    /// The signed values let negation mirror a side and let multiplication sign the spacing in
    /// TooltipEngine.
    /// </summary>
    public enum PreferredLocation
    {
        Above = 1,
        Middle = 0,
        Bellow = -1
    }

    public PreferredLocation preferredPositionX = PreferredLocation.Above;
    public PreferredLocation preferredPositionY = PreferredLocation.Bellow;
    public Vector2 spacing = new Vector2(2f, 2f);
    public float delay = 0.1f;

    protected GameObject hint;

    /// <summary>
    /// One instance is reused for every attempt, so enabled is reset before each dispatch.
    /// </summary>
    private TooltipBeforeShowEvent beforeShowEv = new TooltipBeforeShowEvent();

    public abstract GameObject ShowHint();

    /// <summary>
    /// Returns whether a hint was showing. The engine may be missing, for example during teardown,
    /// which is why the call is null-conditional.
    /// </summary>
    private bool HideHint()
    {
        bool result = hint != null;
        TooltipEngine.current?.HideHint(hint);
        hint = null;
        return result;
    }

    protected void SendShowEvent(GameObject tooltip)
    {
        ExecuteEvents.Execute<ITooltipEventHandler>(
            this.gameObject,
            new TooltipShowEvent(tooltip),
            (o, e) => ((ITooltipEventHandler)o).OnTooltipShow(e as TooltipShowEvent));

    }

    /// <summary>
    /// This is dispatched only to ITooltipEventHandler components on this same GameObject. Any of
    /// them can clear enabled to veto the show.
    /// </summary>
    protected bool SendBeforeShowEvent()
    {
        beforeShowEv.enabled = true;
        ExecuteEvents.Execute<ITooltipEventHandler>(
            this.gameObject,
            beforeShowEv,
            (o, e) => ((ITooltipEventHandler)o).BeforeTooltipShow(e as TooltipBeforeShowEvent));
        return beforeShowEv.enabled;
    }

    Coroutine delayCoroutine;
    bool hovering;


    public void StartShow(bool instant = false)
    {
        // Skips everything when the component is disabled or a handler vetoed. While a delay is
        // pending, repeat calls do not start a second coroutine.
        if (!enabled || !SendBeforeShowEvent())
            return;

        if (delay > 0.00001f && !instant)
        {
            if (delayCoroutine == null)
            {
                hovering = true;
                delayCoroutine = StartCoroutine(ShowWithDelay());
            }
        }
        else
        {
            var inst = ShowHint();
            SendShowEvent(inst);
        }
    }

    public void ShowManually(bool instant = true)
    {
        StartShow(instant);
    }

    IEnumerator ShowWithDelay()
    {
        // Realtime waiting keeps the delay working while timeScale is zero. The check afterwards
        // drops the show if the pointer left or the component was disabled meanwhile.
        yield return new WaitForSecondsRealtime(delay);
        if(!this.hovering || !enabled)
        {
            yield break;
        }
        var inst = ShowHint();
        SendShowEvent(inst);
        delayCoroutine = null;
    }

    public bool EndShow()
    {
        hovering = false;
        if (delayCoroutine != null)
        {
            StopCoroutine(delayCoroutine);
            delayCoroutine = null;
        }

        return HideHint();
    }

    /// <summary>
    /// Disabling stops a pending delay and removes any shown tooltip.
    /// </summary>
    protected virtual void OnDisable()
    {
        EndShow();
    }
}
