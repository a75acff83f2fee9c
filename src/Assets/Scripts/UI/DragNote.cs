/*
 * A note that can be dragged from the UI to the world. Its "Drag" child highlight shows on pointer
 * enter and at drag start, and hides at drag end, or on pointer exit unless a drag is running.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Drag a note from the masonry to the thing to do hierarchy
/// </summary>
public sealed class DragNote : UIToWorldDragAndDrop, IPointerEnterHandler, IPointerExitHandler
{
    public NoteInfo noteData;
    private Transform onDragHighlight;
    private bool hasDrag = false;

    private void Awake()
    {
        onDragHighlight = UIHelper.FindObject<Transform>(transform, "Drag");
    }


    protected override void OnBeginDrag()
    {
        ShowHighlight(true);
        // Registers this note with the scene notes as the note being dragged.
        MainSystem.sceneNotes.SetDraggedNotes(this);
        hasDrag = true;
    }

    protected override void OnEndDrag()
    {
        ShowHighlight(false);
        hasDrag = false;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Keeps the highlight while a drag continues off the note.
        if (!hasDrag) ShowHighlight(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        ShowHighlight(true);
    }

    private void ShowHighlight(bool state)
    {
        if (onDragHighlight != null)
            onDragHighlight.gameObject.SetActive(state);
    }
}
