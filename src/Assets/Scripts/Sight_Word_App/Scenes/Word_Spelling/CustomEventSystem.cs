/*
 * Forwards each pointer-down on this object to one static callback that other code can subscribe
 * to.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class CustomEventSystem : MonoBehaviour, IPointerDownHandler
{
    public static Action onPointerDown;
    public void OnPointerDown(PointerEventData eventData)
    {
        // Invoking a null delegate throws, so this skips the call while nothing has subscribed.
        if (onPointerDown != null)
        {
            onPointerDown();
        }
    }
}
