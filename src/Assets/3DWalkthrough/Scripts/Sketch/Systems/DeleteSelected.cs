/*
 * Deletes the current sketch selection when Delete is pressed or the structure's delete flag is
 * already set, but not on a frame where input reports a drag. Update first clears corner and
 * rotation widgets, then builds the list of entities to remove, destroys each by kind, and finally
 * resets the selection and the flag. GenerateDeletedObjects puts walls first and uses
 * IsOpeningOnDeletedWall to leave out doors, windows and empty openings that sit on a wall being
 * deleted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Sketch {

    public class DeleteSelected : IUpdateWalkthrough2D {
        private SketchStructure sketcher;

        public void Update(W2DStructure structure) {
            sketcher = structure as SketchStructure;
            if (sketcher == null) return;
            // While a drag is reported nothing is deleted, and a flag that is already set stays
            // set for a later frame.
            if (sketcher.input.didDrag) return;

            bool doKeyDeletion = InputExtension.AreKeycodesAllowed() && Input.GetKeyDown(KeyCode.Delete);
            // OR-ing keeps a request raised by other code; the key press can only add a request,
            // never cancel one.
            sketcher.isDeleteSelectedObjectDirty |= doKeyDeletion;

            if (!sketcher.isDeleteSelectedObjectDirty) return;
            DeleteAllCornerWidgets();
            Rotation2DWidget.RemoveAllRotation2DWidget(sketcher.widgets);
            List<BaseEntity> deletablesObjects = GenerateDeletedObjects();

            DestroyDeletables(deletablesObjects);
            // Raised after the entities are gone, so whatever reads isJointWidgetDirty sees the
            // changed walls.
            sketcher.isJointWidgetDirty = true;

            // Emptying the selection and resetting the flag makes each request delete exactly
            // once.
            sketcher.selectedObjects.Clear();
            sketcher.isDeleteSelectedObjectDirty = false;
        }

        private void DeleteAllCornerWidgets() {
            // Unity's Object.Destroy takes effect at the end of the frame, so destroying children
            // while iterating the transform does not disturb the loop.
            foreach(Transform widget in sketcher.widgetHolder.transform) {
                Object.Destroy(widget.gameObject);
            }
        }

        private List<BaseEntity> GenerateDeletedObjects() {
            List<BaseEntity> deletedObjs = new List<BaseEntity>();
            List<WallReference> deletedWalls = new List<WallReference>();

            // Every selected item is removed from selectedTracker. Walls are collected in this
            // first pass so deletedWalls is complete before the second pass checks openings
            // against it.
            foreach(Selectable selected in sketcher.selectedObjects) {
                sketcher.selectedTracker.RemovedComponent(selected);
                WallReference wallRef = selected.entity.cached.wallReference;
                if(wallRef == null) continue;
                deletedObjs.Add(selected.entity);
                deletedWalls.Add(wallRef);
            }

            foreach(Selectable selected in sketcher.selectedObjects) {
                var isWall = W2DUtils.IsValid(selected.entity.cached.wallReference);
                var isOpeningOnDeletedWall = IsOpeningOnDeletedWall(selected, deletedWalls);
                // For example, selecting wall W, a door on W and a chair C gives [W, C]: the door
                // is left out, so no separate removal is issued for it.
                if(!isWall && !isOpeningOnDeletedWall) deletedObjs.Add(selected.entity);
            }

            return deletedObjs;
        }

        private bool IsOpeningOnDeletedWall(Selectable selected, List<WallReference> deletedWalls) {
            BaseEntity entity = selected.entity;

            // Door, window and empty opening are each compared by wall against every deleted wall.
            // An empty deletedWalls list returns false.
            foreach(var wallRef in deletedWalls) {
                if(entity.TryGetDoor(out DoorReference doorRef)) {
                    if(doorRef.door.opening.wall == wallRef.wall) return true;
                }

                if(entity.TryGetWindow(out WindowReference winRef)) {
                    if(winRef.window.opening.wall == wallRef.wall) return true;
                }

                if(entity.TryGetEmptyOpening(out EmptyOpeningReference openRef)) {
                    if(openRef.opening.wall == wallRef.wall) return true;
                }
            }

            return false;
        }

        private void DestroyDeletables(List<BaseEntity> deletedObjects) {
            CameraController cameraController = CameraController.self;
            // Checks run in a fixed order, and the first match ends that entity's turn through
            // continue. An entity that matches none of them is skipped. A note is removed from
            // sceneNotes, and only in a WebGL player with an active portal is a JSON record of the
            // deletion sent back.
            foreach(BaseEntity entity in deletedObjects) {
                Note note = entity.cached.note;
                if(note != null) {
                    MainSystem.sceneNotes.DeleteNote(note);

                    if(Application.platform == RuntimePlatform.WebGLPlayer && MainSystem.shared.portalHandler != null &&
                        MainSystem.shared.portalHandler.IsPortal) {
                        NoteDataExport noteExport = new NoteDataExport();

                        noteExport.action = "Deleted a note";
                        noteExport.noteType = note.info.type;
                        noteExport.noteTitle = note.info.title;
                        noteExport.noteContent = note.info.content;
                        noteExport.noteStorey = note.storey.ToString();
                        // A note with no room is exported with the text "Null".
                        noteExport.associatedRoom = note.room != null ? note.room.ToString() : "Null";
                        noteExport.transactionDateTime = System.DateTime.Now.ToString();

                        string jsonString = JsonUtility.ToJson(noteExport);

                        MainSystem.shared.portalHandler.SendCallBackData(jsonString);
                    }
                    continue;
                }

                WallReference wallRef = entity.cached.wallReference;
                if(wallRef != null) {
                    // Walls go through Wall.DeleteWall with neighbour merging and undo recording
                    // requested, not through CameraController.
                    Wall.DeleteWall(wallRef.wall, considerMergingNeighbours: true, updateUndo: true);
                    continue;
                }

                if(entity.TryGetDoor(out DoorReference doorRef)) {
                    cameraController.RemoveObject(doorRef.door.gameObject, isInteractive: true);
                    continue;
                }
                 
                if(entity.TryGetEmptyOpening(out EmptyOpeningReference openRef)) {
                    cameraController.RemoveObject(openRef.opening.GetGameObject(), isInteractive: true);
                    continue;
                }
                
                
                if(entity.TryGetWindow(out WindowReference winRef)) {
                    cameraController.RemoveObject(winRef.window.gameObject, isInteractive: true);
                    continue;
                }
                
                var stairs2d = entity.GetComponent<Stairs2D>();
                if(stairs2d != null) {
                    cameraController.RemoveObject(stairs2d.stairs3D.GetObjectInfo().gameObject, isInteractive: true);
                    continue;
                }

                var object2d = entity.GetComponent<Object2D>();
                if(object2d != null) {
                    cameraController.RemoveObject(object2d.objectInfo.gameObject, isInteractive: true);
                    continue;
                }

            }
        }
    }
}
