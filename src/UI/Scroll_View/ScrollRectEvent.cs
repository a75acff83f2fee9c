/*
 * Forwards drag and scroll events to the nearest ScrollRect on this object or its parents. A child
 * that handles these events itself still lets the surrounding list scroll.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ScrollRectEvent : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
{
    [SerializeField] private ScrollRect MainScroll;

    /// <summary>
    /// Replaces any serialized value with the ScrollRect found at start, so forwarding needs one on
    /// this object or a parent.
    /// </summary>
    public void Start()
    {
        MainScroll = gameObject.GetComponentInParent<ScrollRect>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        MainScroll.OnBeginDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        MainScroll.OnDrag(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        MainScroll.OnEndDrag(eventData);
    }

    public void OnScroll(PointerEventData data)
    {
        MainScroll.OnScroll(data);
    }
}
