using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI.Extensions;

/// <summary>
/// Drag and drop state is mainly helpful for components which only
/// need to respond AFTER __beginDrag__ should be done within a certain state
/// 
/// We cannot keep it in the base class because it needs to get reset every update
/// </summary>
public sealed class DraggableState
{
    /// <summary>
    /// Identify when the drag has began
    /// </summary>
    public bool hasBeginDrag { get; internal set; }

    /// <summary>
    /// Identify when the drag is in progress
    /// </summary>
    public bool isDragging { get; internal set; }

    /// <summary>
    /// Identify when the drag has ended
    /// </summary>
    public bool hasEndedDrag { get; internal set; }

    /// <summary>
    /// Update needs to be called on LateUpdate or after all dragging has occurred (on update)
    /// </summary>
    public void OnLateUpdate()
    {
        hasBeginDrag = false;
        isDragging = false;
        hasEndedDrag = false;
    }
}

/// <summary>
/// Handle Selections and Drags from UI
/// </summary>
public abstract class UIToWorldDragAndDrop : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private DraggableState _state;
    protected abstract void OnBeginDrag();
    protected abstract void OnEndDrag();

    public DraggableState state
    {
        get
        {
            _state = _state ?? new DraggableState();
            return _state;
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        state.hasBeginDrag = true;
        OnBeginDrag();
    }

    public void OnDrag(PointerEventData eventData)
    {
        state.isDragging = true;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        state.hasEndedDrag = true;
        OnEndDrag();
    }

    private void LateUpdate()
    {
       state.OnLateUpdate();
    }
}
