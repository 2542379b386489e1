/*
 * Turns certain clicks on this object into a closeRequest event that other code can wire in the
 * inspector to close a menu.
 */
using Rewired;

using System;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
#pragma warning disable CS0618 // Type or member is obsolete

public class MenuMouseCloser : MonoBehaviour, IPointerClickHandler
{
    public UnityEvent closeRequest;

    public void OnPointerClick(PointerEventData eventData)
    {
        // The first test fires only when the raycast hit this exact object and not a child. A
        // right click fires from anywhere within it.
        if (eventData.pointerCurrentRaycast.gameObject == this.gameObject || eventData.button == PointerEventData.InputButton.Right)
        {
            if (closeRequest != null)
            {
                closeRequest.Invoke();
            }
        }
    }
}
#pragma warning restore CS0618 // Type or member is obsolete
