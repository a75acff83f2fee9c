/*
 * Records whether the pointer is over this UI object, setting the flag on enter and clearing it on
 * exit. Other code can also clear it directly through the setter.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class OnPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{

    bool _mouseEnter = false;
    public bool mouseEnter { get { return _mouseEnter; } set { _mouseEnter = value; } }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _mouseEnter = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _mouseEnter = false;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
    }

    public void OnPointerDown(PointerEventData eventData)
    {
    }
}
