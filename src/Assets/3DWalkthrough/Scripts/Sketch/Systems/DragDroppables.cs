/*
 * Lets items dragged in from a menu be moved in the sketch and placed on release. On each frame,
 * Update ties every droppable to the stairs or 2D object built from its source3D object, drags
 * while the click is held, and on click end finishes the move, selects the item and empties
 * droppables.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch {

    public class DragDroppables : IUpdateWalkthrough2D {
        private SketchStructure sketcher;
        private InputState inputState;

        public void Update(W2DStructure structure) {
            sketcher = structure as SketchStructure;
            // Unlike DeleteSelected, a structure that is not a SketchStructure is treated as
            // misuse and throws.
            if(sketcher == null) throw new System.Exception("Invalid Use of System");
            inputState = sketcher.input;

            // Linking runs every frame before dragging and dropping, matching by GameObject
            // reference.
            RelateDroppableElements();

            // A press that began over UI does not drag, but a release still drops.
            bool isInvalidInput = inputState.wasClickDownOverUI;
            if(inputState.clickDown && !isInvalidInput) DragElements();
            if(inputState.clickEnd) DropElements();
        }

        private void RelateDroppableElements() {
            foreach(MenuDroppable droppable in sketcher.droppables) {
                foreach(Stairs2D stairs in sketcher.stairs) {
                    if(stairs.stairs3D.gameObject == droppable.source3D) {
                        droppable.RelateEntityWithSource(stairs.entity);
                    }
                }

                foreach(Object2D object2D in sketcher.object2D) {
                    if(object2D.objectInfo.gameObject == droppable.source3D) {
                        droppable.RelateEntityWithSource(object2D.entity);
                    }
                }
            }
        }

        private void DragElements() {
            foreach(MenuDroppable droppable in sketcher.droppables) {
                if(droppable.view2D != null) {
                    Selectable selectable = droppable.GetViewSelectable();
                    Vector3 xzClickPosition = sketcher.GetWorldClickPosition(inputState.clickCurrentScreenPosition);
                    if(droppable.isDragging) {                   
                        selectable.move.Move(xzClickPosition, sketcher);
                    } else {
                        // On the first drag frame, the initial click position is set to the item's
                        // own center and a zero offset is passed, so the Move that follows is
                        // measured from the item. StartMove is recorded once per drag.
                        droppable.isDragging = true;
                        selectable.move.initialWorldClickPosition = selectable.move.center;
                        selectable.move.OnInitialMove(Vector3.zero, sketcher);
                        selectable.move.Move(xzClickPosition, sketcher);
                        SceneTrackers.StartMove(selectable.sceneElement);
                    }
                }
            }
        }

        private void DropElements() {
            foreach(MenuDroppable droppable in sketcher.droppables) {
                if(droppable.view2D != null) {
                    Selectable selectable = droppable.GetViewSelectable();
                    Vector3 xzClickPosition = sketcher.GetWorldClickPosition(inputState.clickCurrentScreenPosition);
                    selectable.move.OnStop(xzClickPosition, sketcher);
                    SceneTrackers.EndMove(selectable.sceneElement);
                    sketcher.selectedObjects.Add(selectable);
                }
            }

            // Clearing ends the drag, so each droppable is placed and selected only once.
            sketcher.droppables.Clear();
        }
    }
}
