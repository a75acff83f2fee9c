/*
 * Drags a note's view container across the horizontal plane while keeping the offset it had from
 * the handle. OnInitialMove records the handle and container positions. Move applies each pointer
 * position plus that offset and marks the note as moving. OnStop writes the final position back to
 * the note and clears the flag.
 */
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Scribe.Notes;

class MoveNoteWidget : IMovable
{
    private Note noteReferences;
    private Transform viewTransform;
    private HandleWidget handle;

    public bool multi { get; set; }
    public Vector3 center { get; set; }
    public Vector3 initialWorldClickPosition { get; set; }

    public MoveNoteWidget(Note noteReferences, HandleWidget handle)
    {
        this.noteReferences = noteReferences;
        viewTransform = noteReferences.viewContainer;
        this.handle = handle;
    }

    public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
    {
        initialWorldClickPosition = handle.go.transform.position;
        center = viewTransform.position;
    }

    public void Move(Vector3 position, W2DStructure sketcher)
    {
        // Adding center minus the handle position keeps the note at its starting offset from the
        // pointer.
        position += center - initialWorldClickPosition;
        // The height stays fixed at the note's starting y.
        position.y = center.y;
        viewTransform.position = position;
        noteReferences.isMoving = true;
    }

    public void OnStop(Vector3 position, W2DStructure sketcher)
    {
        noteReferences.UpdatePosition(viewTransform.transform.position);
        noteReferences.UpdateTransform();
        noteReferences.isMoving = false;
    }
}
