/*
 * Turns a note about the vertical axis by the angle between the grabbed handle and the pointer
 * around the note's center. OnInitialMove records the handle position, the center and the starting
 * yaw. OnStop applies the final pointer position once more and clears the moving flag.
 */
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using UnityEngine.Events;

class RotateNoteWidget : IMovable
{
    public Vector3 center { get; set; }
    public Vector3 initialWorldClickPosition { get; set; }
    public bool multi { get; set; }

    Note noteReferences;
    Transform transform;
    HandleWidget handle;
    float startAngle;

    public UnityAction onStopAction;

    public RotateNoteWidget(Note noteReferences, HandleWidget handle)
    {
        this.noteReferences = noteReferences;
        transform = noteReferences.viewContainer;
        this.handle = handle;
    }

    public void Move(Vector3 position, W2DStructure sketcher)
    {
        Vector3 offset = initialWorldClickPosition - center;
        offset.y = 0f;
        Vector3 offsetMove = position - center;
        offsetMove.y = 0f;
        // Both offsets have y zeroed, so only the horizontal direction affects the angle.
        float angle = startAngle + Utils.Angle(offsetMove, offset);
        Utils.SnapToMultiple(ref angle, 45f, 5f);
        // Only y comes from the angle; x is kept and z is forced to 0.
        transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, angle, 0f);
        noteReferences.SetAngle(angle);
        Scribe.Notes.SceneNotes.SetLastTransform(null, angle);
        noteReferences.xformMeta.angle = angle;
        noteReferences.isMoving = true;
    }

    public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
    {
        initialWorldClickPosition = handle.go.transform.position;
        center = transform.position;
        startAngle = transform.localEulerAngles.y;
    }

    public void OnStop(Vector3 position, W2DStructure sketcher)
    {
        // Calling Move here means the release position is applied before isMoving is cleared.
        Move(position, sketcher);
        noteReferences.isMoving = false;
    }
}
