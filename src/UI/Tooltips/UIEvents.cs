
/*
 * Passes pointer enter, exit, click and down events on to optional delegates, with the arbitrary
 * obj payload as first argument, so other code can react without its own event-handler component.
 */
using NorviVan;

using System;

using UnityEngine;
using UnityEngine.EventSystems;


public class UiEvents : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
{


    public object obj;


    public PointerEventHandler pointerEnter;


    public PointerEventHandler pointerExit;


    public PointerEventHandler pointerClick;

    public PointerEventHandler pointerDown;

    // Use this for initialization
    void Start()
    {
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Ignore events from keyboard / gamepad
        if (!Cursor.visible || !eventData.IsPointerMoving())
            return;

        if (pointerEnter != null)
        {
            pointerEnter(obj, eventData);
        }
    }
    /// <summary>
    /// Exit, click and down events are not filtered, unlike enter.
    /// </summary>
    public void OnPointerExit(PointerEventData data)
    {
        if (pointerExit != null)
        {
            pointerExit(obj, data);
        }
    }

    public void OnPointerClick(PointerEventData data)
    {
        if (pointerClick != null)
        {
            pointerClick(obj, data);
        }
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void OnPointerDown(PointerEventData data)
    {

        if (pointerDown != null)
        {
            pointerDown(obj, data);
        }
    }

    /// <summary>
    /// Receives the obj payload and the raw event data.
    /// </summary>
    public delegate void PointerEventHandler(System.Object obj, PointerEventData pointerEvent);
}
