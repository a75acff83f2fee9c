using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Click event of a small UI element (e.g. the padlock of a side dimension): onClick is raised when it is clicked
/// </summary>
public class SimpleSelectableEvent : MonoBehaviour, IPointerClickHandler
{
    public event Action onClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (onClick != null)
        {
            onClick();
        }
    }
}
