/*
 * Pairs a note's data with an optional on-screen view in a 2D sketch. Create builds an entity,
 * attaches this component, gives it a fresh TransformMeta and registers the note with the scene
 * notes. CreateView2D then builds a container under the structure's notes holder, instantiates the
 * visual, makes it selectable outside preview mode and registers it as visible, and DeleteView
 * undoes those steps. Placement lives on the container, and UpdateTransform writes it back into
 * xformMeta so ApplyMetaToTransform can restore it later.
 */
using Scribe.Notes;
using UnityEngine;
using Walkthrough2D;

//
// NOTE: Note is Backend, 
public class Note : BaseComponent {
    /// <summary>
    /// Captured by CreateView2D; DeleteView uses the structure to remove the selectable that was
    /// added to it.
    /// </summary>
    Walkthrough2D.W2DStructure viewingStructure;
    Camera viewingCamera;

    public bool isMoving;
    
    /// <summary>
    /// The uniform scale last applied to viewContainer, which UpdateTransform copies into
    /// xformMeta.
    /// </summary>
    public float scale { get; private set; }

    /// <summary>
    /// Yaw in degrees. SetAngle only stores it, and UpdateAngle writes it to the container's local
    /// Y rotation.
    /// </summary>
    public float angle { get; private set; }
    public Transform viewContainer { get; private set; }    
    /// <summary>
    /// Guards CreateView2D and DeleteView, so the view is built once and torn down once per cycle.
    /// </summary>
    public bool hasVisibleView { get; private set; }        
    public Note2DView notes2DView { get; private set; }

    public RoomNoteView viewMono { get; private set; }

    internal Renderer background { get { return notes2DView.bgRenderer; } }

    public TransformMeta xformMeta { get; private set; } // Relative to it's XML Owner 

    public bool isWidgetsShown = true;
    public NoteInfo info { get; private set; }    
    public Storey storey {get;private set;}
    public ArchRoom room { get; internal set; }
    public bool isMovable = true;

    /// <summary>
    /// The note is also cached on its entity. It has no view until CreateView2D is called.
    /// </summary>
    public static Note Create(NoteInfo info) {
        Walkthrough2D.BaseEntity entity = BaseEntity.Create();
        Note newNote = entity.GetOrAddComponent<Note>();
        entity.cached.note = newNote;
        newNote.info = info;
        newNote.xformMeta = new TransformMeta();
        MainSystem.sceneNotes.CreateNote(newNote);
        return newNote;
    }

    public void RelateToRoom(ArchRoom room) {
        if(room != null) {
            Debug.LogWarning("AssignedRoom: " + room.roomName);
        }
        this.room = room;
    }

    public void RelateToStorey(Storey storey) {
        this.storey = storey;
    }

    /// <summary>
    /// THe Mono View Only
    /// </summary>
    /// <param name="structure"></param>
    /// <param name="isDropNote"></param>
    public void CreateView2D(W2DStructure structure, bool isDropNote = false) {
        // A repeated call is logged and ignored, so the note never gets a second visual or
        // selectable.
        if (hasVisibleView) {
            Utils.LogWarning("Creating Room Notes Twice!");
            return;
        }

        viewingStructure = structure;
        viewingCamera = structure.mainCamera;

        // The container outlives DeleteView, which destroys only the Note2DView, so it is reused
        // when the view is rebuilt.
        if (viewContainer == null) {
            viewContainer = new GameObject().transform;
        }

        viewContainer.name = info.title;
        viewContainer.FollowParent(viewingStructure.sketchNotesHolder.transform);
        
        var note2DView = this.notes2DView = Note2DView.Create(info);
        note2DView.transform.FollowParent(this.viewContainer);

        // A new view starts at the origin with SceneNotes.lastScale and SceneNotes.lastAngle. The
        // angle is only stored here, because UpdateAngle is not called.
        Vector3 position = Vector3.zero;
        float angle = SceneNotes.lastAngle;
        
        SetTransformMeta(position, SceneNotes.lastScale, angle);

        var noteContentInfo = note2DView.noteContent;
        noteContentInfo.fontSize = .5f;
        // Resizes the background and collider to fit the text at the 0.5 font size just set.
        UpdateTextSize();
        
        // In preview mode no selectable is added, so the note cannot be picked or highlighted.
        if (!CameraController.self.previewMode) {

            var selectable = SetNoteSelectable(structure);
            viewingStructure.selectables.Add(selectable);
        }

        MainSystem.sceneNotes.AddVisibleNote(this);
        MainSystem.sceneNotes.AddToRecentNotes(this);

        hasVisibleView = true;
    }

    /// <summary>
    /// Returns at once when there is no view. Otherwise it destroys the visual, removes its
    /// selectable, unregisters it as visible and clears the selection if this note was selected;
    /// the container and xformMeta stay.
    /// </summary>
    public void DeleteView() {
        if (hasVisibleView == false) {
            return;
        }

        if (notes2DView != null) {
            GameObject.Destroy(notes2DView.gameObject);
        }

        if (viewingStructure != null) {
            viewingStructure.selectables.Remove(this.GetSelectable());
        }

        var s = MainSystem.sceneNotes;
        s.RemoveVisibleNote(this);
        if (s.selectedNote == this) {
            s.RemoveSelectedNote();
        }

        hasVisibleView = false;
    }    

    /// <summary>
    /// Adds several selectables to the same entity: a touch collider on the view's box collider
    /// with the default highlight, a SelectNote handler and a "Delete" accordion entry for the
    /// sketch-note group. Only the first is returned, and it carries screen bounds.
    /// </summary>
    public Walkthrough2D.Selectable SetNoteSelectable(Walkthrough2D.W2DStructure structure) {
        var touchCollider = new Walkthrough2D.TouchCollider(structure.mainCamera, notes2DView.boxCollider);
        var selectable = entity.AddSelectable(touchCollider, Walkthrough2D.Selectable.defaultHighlight);

        var selectNote = new Walkthrough2D.Sketch.SelectNote(structure, this);
        entity.AddSelectable(selectNote);

        var accordionInfo = new Walkthrough2D.Sketch.ObjectAccordionInfo("Delete", SelectionGroupType.SKETCH_NOTE);
        entity.AddSelectable(accordionInfo);

        // The bounds come from the parent object of the background renderer.
        var gameObjectBounds = new GameObjectBounds(structure.camera.unityCamera, new GameObject[] { notes2DView.bgRenderer.transform.parent.gameObject });

        gameObjectBounds.GetBounds();
        gameObjectBounds.SetExtendOffset(Vector3.zero, Vector3.forward);
        selectable.SetScreenBoundable(gameObjectBounds);

        return selectable;        
    }

    /// <summary>
    /// ratioPosition is stored in 2D and lifted back with Utils.To3D. SetAngle alone does not
    /// rotate, so UpdateAngle follows it.
    /// </summary>
    internal void ApplyMetaToTransform() {
        UpdatePosition(Utils.To3D(xformMeta.ratioPosition));
        UpdateScale(xformMeta.scale);
        SetAngle(xformMeta.angle);
        UpdateAngle();
    }

    /// <summary>
    /// The reverse of ApplyMetaToTransform: it reads the container's current world position,
    /// re-applies it so the height snaps to the parent, and saves position, scale and angle into
    /// xformMeta.
    /// </summary>
    public void UpdateTransform() {
        if (viewContainer != null) {
            var pos = viewContainer.position;
            xformMeta.ratioPosition = Utils.To2D(pos);
            UpdatePosition(pos);
            UpdateScale(scale);
            xformMeta.scale = scale;

            UpdateAngle();
            xformMeta.angle = angle;
        }
    }

    public void UpdateTextSize() {
        if(notes2DView == null) {
            return;
        }

        if(notes2DView.noteContent == null) {
            return;
        }
        
        notes2DView.UpdateSize();
    }

    private void SetTransformMeta(Vector3 position, float scale, float angle) {
        UpdatePosition(position);
        UpdateScale(scale);
        SetAngle(angle);
    }

    internal void UpdatePosition(Vector3 pos) {
        // Only x and z come from the caller; the height is pinned to the parent's y. There is no
        // null check here, so viewContainer must already exist.
        pos.y = viewContainer.parent.position.y;
        viewContainer.position = pos;
    }

    internal void UpdateScale(float scale) {
        if(viewContainer == null) {
            return;
        }
        // For example, a scale of 1.5 gives a localScale of (1.5, 1.5, 1.5).
        viewContainer.localScale = Vector3.one * scale;
        this.scale = scale;
    }

    public void SetAngle(float angle) {
        this.angle = angle;
    }

    private void UpdateAngle() {
        if(viewContainer == null) {
            return;
        }
        var lE = viewContainer.localEulerAngles;
        // The Y rotation comes from angle, X is kept and Z is reset to zero.
        viewContainer.localEulerAngles = new Vector3(lE.x, angle, 0 );
    }
}
