/*
 * Handles dropping a note onto the sketch by dragging. Each frame it refreshes the note line.
 * While a dragged note exists, it takes the pointer's world position with y set to zero, and then,
 * in order: finds the room under the pointer and points the note line there, moves a shared ghost
 * sprite under the pointer, and, when the drag ends outside the UI, creates a real note at that
 * position. The new note is tied to the current storey and the last room found. On WebGL with a
 * portal handler that reports IsPortal, the drop is also sent as JSON.
 */
using System;
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    public class UpdateUIDraggedNotes : IUpdateWalkthrough2D
    {
        private DragNote draggedNote => MainSystem.sceneNotes.draggedNote;
        private bool isGhostNoteVisible => _ghostNote != null && _ghostNote.gameObject.activeSelf;        
        /// <summary>
        /// Static, so one ghost sprite is shared by every instance. The getter loads and
        /// instantiates it from Resources on first use, and returns null if the resource is
        /// missing.
        /// </summary>
        private static SpriteRenderer _ghostNote;
        private static SpriteRenderer ghostNote {
            get {
                if(_ghostNote == null) {
                    GameObject go = Resources.Load<GameObject>("Notes/GhostNote");
                    if(go == null) {
                        Utils.LogError("Invalid Note Ghosting behavior");
                        return null;
                    }
                    _ghostNote = GameObject.Instantiate(go).GetComponent<SpriteRenderer>();
                }
                return _ghostNote;
            }
        }         
        /// <summary> draggableState from the draggedNote </summary>
        private DraggableState dragState;
        private Vector3 worldPosition;
        private W2DStructure structure;

        /// <summary>
        /// Set while dragging and kept after the drag ends, so OnDropNote relates the new note to
        /// the room found on the last dragging frame.
        /// </summary>
        private RoomReference lastRoom = null;

        public void Update(W2DStructure structure)
        {
            if (MainSystem.sceneNotes.HasNoteLine) { 
                MainSystem.sceneNotes.noteLine.Refresh();
            }

            if (draggedNote == null)
                return; //there's no drag operation

            this.structure = structure;
            this.dragState = this.draggedNote.state;
            this.worldPosition = structure.input.clickCurrentWorldPosition;
            // y is zeroed for the room lookup; OnDragGhostNote may later set it to the notes
            // holder's height.
            this.worldPosition.y = 0f; //eliminate y input

            OnShowGhostNoteRoom();
            OnDragGhostNote();
            OnDropNote();
        }

        void OnShowGhostNoteRoom() {
            if(!dragState.isDragging)
                return;
            var room = structure.rooms.GetBestTouchedObject(worldPosition);
            // Reset on every dragging frame, so moving off all rooms leaves it null and detaches
            // the note line from any room.
            lastRoom = null;
            if (room != null) {
                lastRoom = room.entity.cached.roomReference;
            }

            NoteRoomRelate noteLine = MainSystem.sceneNotes.noteLine;
            if (lastRoom != null) {
                noteLine.SetRoom(lastRoom.archRoom, structure.mainCamera);
            } else {
                noteLine.SetRoom(null, null);
            }
            noteLine.SetFrom(structure.input.clickCurrentScreenPosition);

        }

        void OnDragGhostNote()
        {
            var wasClickDownOnUI = structure.input.wasClickDownOverUI;

            if (dragState.isDragging && !wasClickDownOnUI) {
                ghostNote.gameObject.SetActive(true);
                ghostNote.gameObject.layer = structure.assignedLayer;

                // One inch in Unity distance, divided by the sprite's pixels per unit. Example: if
                // one inch is 0.5 units and the sprite has 100 pixels per unit, the scale is
                // 0.005.
                float scale = ScalarConversion.InchesToUnityDistance(structure.camera, 1 /*inches*/) / ghostNote.sprite.pixelsPerUnit;
                ghostNote.transform.localScale = Vector3.one * scale;

                //get world location and apply something;
                worldPosition.y = structure.sketchNotesHolder.transform.position.y;
                // This also changes the worldPosition field, so a drop later in the same frame
                // uses the holder's height.
                ghostNote.transform.position = worldPosition;

            }

            // A press that began over the UI hides a visible ghost.
            if(isGhostNoteVisible && wasClickDownOnUI) {
                ghostNote.gameObject.SetActive(false);
            }
        }

        void OnDropNote()
        {
            //cancel drop
            if(structure.input.wasClickUpOverUI)
                return;

            //if the current state is not the end drag, then just return
            if (!dragState.hasEndedDrag)
                return;

            //disable ghost note
            ghostNote.gameObject.SetActive(false);

            NoteInfo noteInfo = draggedNote.noteData.Copy();
            // The new note is built, positioned and related to the storey and room before the
            // dragged notes are removed.
            Note note = Note.Create(noteInfo);
            //viewContainer will init at note2Dview..
            note.CreateView2D(structure, isDropNote: true);

            note.UpdatePosition(worldPosition); //we want the note to fly to the final position

            note.UpdateTransform();

            //relation set here
            note.RelateToStorey(MainSystem.shared.currentStorey);
            if (lastRoom != null) {
                note.RelateToRoom(lastRoom.archRoom);
            }

            MainSystem.sceneNotes.RemoveDraggedNotes();

            if(Application.platform == RuntimePlatform.WebGLPlayer && MainSystem.shared.portalHandler != null && MainSystem.shared.portalHandler.IsPortal)
            {
                string jsonCallback = JsonUtility.ToJson(new NoteDataExport()
                {
                    
                    action = "Added Note",
                    noteType = noteInfo.type,
                    noteTitle = noteInfo.title,
                    noteContent = noteInfo.content,
                    noteStorey = note.storey.ToString(),
                    associatedRoom = note.room != null ? note.room.ToString() : "Null",
                    transactionDateTime = DateTime.Now.ToString()
                });

                MainSystem.shared.portalHandler.SendCallBackData(jsonCallback);
            }
        }
    }

    /// <summary>
    /// JsonUtility writes each public field as a key; associatedRoom holds "Null" when the note has
    /// no room.
    /// </summary>
    [System.Serializable]
    public class NoteDataExport
    {
        public string action;
        public string noteType;
        public string noteTitle;
        public string noteContent;
        public string noteStorey;
        public string associatedRoom;
        public string transactionDateTime;
    }
}
