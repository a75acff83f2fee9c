/*
 * Scales a note in proportion to how far the pointer is from the note's center, measured in the
 * horizontal plane. OnInitialMove captures the handle position, the center and the current scale.
 * Move then applies origScale times the ratio of the current distance to the initial distance.
 */
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;

class ResizeNoteWidget : IMovable
{
    private Note note;
    private HandleWidget handle;
    private Transform transform { get { return note.viewContainer; } }

    public Vector3 center { get; set; }
    public Vector3 initialWorldClickPosition { get; set; }
    public bool multi { get; set; }

    float origScale = 1f;
    public ResizeNoteWidget(Note note, HandleWidget handle)
    {
        this.note = note;
        this.handle = handle;
    }

    public void Move(Vector3 position, W2DStructure sketcher)
    {
        Vector3 offset = initialWorldClickPosition - center;
        offset.y = 0f;
        float a = offset.magnitude;

        offset = position - center;
        offset.y = 0f;
        float b = offset.magnitude;

        // For example, origScale 1 with the handle 2 units from the center and the pointer now 3
        // units away gives a size of 1.5.
        float newSize = (origScale * b) / a;
        note.UpdateScale(newSize);

        Scribe.Notes.SceneNotes.SetLastTransform(newSize, null);

        note.xformMeta.scale = newSize;
        note.isMoving = true;
    }

    public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
    {
        // With no view container, the start values are left as they were.
        if (transform == null)
        {
            return;
        }
        initialWorldClickPosition = handle.go.transform.position;
        center = transform.position;
        origScale = note.scale;
    }

    public void OnStop(Vector3 position, W2DStructure sketcher)
    {
        note.isMoving = false;
    }
}
