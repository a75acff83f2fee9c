/*
 * Works out which selectable lies under the pointer at a click start, on other click starts at the
 * current pointer, and at a click end, and stores each result on the structure. Screen positions
 * are turned into world points with the structure's camera and passed to GetTouched. GetTouched
 * tests groups of objects in a fixed priority and returns the first hit. A click-start hit also
 * checks whether a wall, room or kitchen bench object can be pasted onto, and it records the world
 * click position on the selectable.
 */
using System;
using System.Linq;
using AccordionUI;
using UnityEngine;
using Walkthrough2D.Preview;
using Object = System.Object;

namespace Walkthrough2D.Sketch
{
    public class GetInputSelectableReferences : IUpdateWalkthrough2D
    {
        private W2DStructure _structure;

        public void Update(W2DStructure structure)
        {
            _structure = structure;
            var input = _structure.input;

            // A click that starts on an accordion section leaves every stored selectable as it
            // was.
            if (input.clickStartRaycastResults != null &&
                input.clickStartRaycastResults.HasComponent<AccordionViewSection>())
                return;

            // Outside an active click cycle, the start and up references are cleared; the down
            // reference is cleared on every update that gets past the check above.
            if (!input.clickCycleActive)
            {
                _structure.inputClickStartSelectable = _structure.inputClickUpSelectable = null;
            }

            _structure.inputClickDownSelectable = null;

            // A click start on a dimension label is resolved the same way as a non-UI click start.
            bool isDimensionLabelClick = input.clickStart && input.clickStartRaycastResults != null &&
                                         input.clickStartRaycastResults.HasComponent<DimensionObject>();
            if (input.isNonUIClickStart || isDimensionLabelClick)
            {
                Vector3 worldClickPosition = GetWorldClickPosition(input.clickStartScreenPosition);
                
                Selectable clickStartSelectable = _structure.inputClickStartSelectable = GetTouched(worldClickPosition);

                if (clickStartSelectable != null)
                {
                    // The paste position is recorded only when the click start hit a selectable.
                    input.clickStartPasteScreenPosition = input.clickStartScreenPosition;

                    //Check if wall paste possible
                    var wall = clickStartSelectable.entity.GetComponent<WallReference>();
                    var room = clickStartSelectable.entity.GetComponent<RoomReference>();
                    Object2D object2D = clickStartSelectable.entity.GetComponent<Object2D>();

                    // Only one paste check runs, in the order wall, room, then an object with a
                    // kitchen bench.
                    if (wall != null)
                        CameraController.self.copyPasteController.CheckIfPossibleToPaste(wall.wall.gameObject,
                                worldClickPosition);
                    else if (room != null)
                        CameraController.self.copyPasteController.CheckIfPossibleToPaste(room.archRoom.gameObject,
                                worldClickPosition);
                    else if (object2D != null && object2D.objectInfo.GetKitchenBench() != null)
                        CameraController.self.copyPasteController.CheckIfPossibleToPaste(object2D.objectInfo.gameObject,
                                worldClickPosition);

                    clickStartSelectable.SetSelectWorldPosition(worldClickPosition);
                }
            }
            else if (input.clickStart)
            {
                if (!input.wasClickDownOverUI)
                {
                    Vector3 worldClickPosition = GetWorldClickPosition(input.clickCurrentScreenPosition);
                    _structure.inputClickDownSelectable = GetTouched(worldClickPosition);
                }
            }
            
            // The up reference is set only on a click end that neither dragged nor ended over UI.
            if ((input.clickEnd) && !input.wasClickUpOverUI &&!input.didDrag)
            {
                Vector3 worldClickPosition = GetWorldClickPosition(input.clickUpScreenPosition);
                _structure.inputClickUpSelectable = GetTouched(worldClickPosition);
            }

            _structure = null;
        }

        /// <summary>
        /// Returns the first selectable hit in priority order, or null. Preview structures first
        /// try each storey's widgets and labels. Every structure then tries widgets, visible notes,
        /// 2D objects, stairs, doors, windows, openings, walls, labels and finally rooms. Preview
        /// structures end with active images, floor names and storeys.
        /// </summary>
        private Selectable GetTouched(W2DStructure structure, Vector3 worldClickPos)
        {
            Selectable touched;

            bool isPreviewStructure = structure as PreviewStructure != null;
            var previewStructure = structure as PreviewStructure;
            if (isPreviewStructure)
                foreach (var storeyStructure in previewStructure.storeyStructures)
                {
                    touched = storeyStructure.widgets.GetBestTouchedObject(worldClickPos);
                    if (touched != null)
                        return touched;
                    touched = storeyStructure.roomLabels.GetBestTouchedObject(worldClickPos);
                    if (touched != null)
                        return touched;
                    touched = storeyStructure.imperialLabels.GetBestTouchedObject(worldClickPos);
                    if (touched != null)
                        return touched;
                    touched = storeyStructure.metricLabels.GetBestTouchedObject(worldClickPos);
                    if (touched != null)
                        return touched;
                }
            
            #region for SketchFloor
            touched = structure.widgets.GetBestTouchedObject(worldClickPos);
            if (touched != null)
                    return touched;
            
            //Order Note, Object2D here as Note needs to be clickable when Notepane is opened
            //and the covered Object2D is not o focus
            touched = MainSystem.sceneNotes.visibleNotes.GetBestTouchedObject(worldClickPos);
            if (touched != null)
                return touched;

            touched = structure.object2D.GetBestTouchedObject2D(worldClickPos);
            if (touched != null)
                return touched;
            
            touched = structure.stairs.GetBestTouchedObject(worldClickPos);
            if(touched != null)
                return touched;

            // Doors, windows and openings are tested before walls, so a click that hits both an
            // opening and its wall returns the opening.
            touched = structure.doors.GetBestTouchedObject(worldClickPos);
                if (touched != null)
                    return touched;

            touched = structure.windows.GetBestTouchedObject(worldClickPos);
                if (touched != null)
                    return touched;

            touched = structure.openings.GetBestTouchedObject(worldClickPos);
                if (touched != null)
                    return touched;

            touched = structure.walls.GetBestTouchedObject(worldClickPos);
            if (touched != null)
                return touched;

            touched = structure.roomLabels.GetBestTouchedObject(worldClickPos);
            if (touched != null)
                return touched;

            touched = structure.imperialLabels.GetBestTouchedObject(worldClickPos);
            if (touched != null)
                return touched;

            touched = structure.metricLabels.GetBestTouchedObject(worldClickPos);
            if (touched != null)
                return touched;

            touched = structure.rooms.GetBestTouchedObject(worldClickPos);
            if (touched != null)
                return touched;
            #endregion
            
            #region for PreviewFloor
            
            if (isPreviewStructure)
            {
                // Only images whose GameObject is active can be hit.
                touched = previewStructure.imgReference.Values
                    .Where(x => x.gameObject.activeSelf).ToList().GetBestTouchedObject(worldClickPos);
                if (touched != null)
                    return touched;

                touched = structure.floorNames.GetBestTouchedObject(worldClickPos);
                if (touched != null)
                    return touched;

                 // The storey result is returned even when it is null.
                 touched = structure.storeys.GetBestTouchedObject(worldClickPos);
                 return touched;
            }

            #endregion


            return touched;
        }

        private Selectable GetTouched(Vector3 worldClickPos)
        {
            return GetTouched(_structure, worldClickPos);
        }

        private Vector3 GetWorldClickPosition(Vector3 screenClickPosition)
        {
            // ScreenToWorldPoint uses the z of the screen position as the distance from the
            // camera.
            return _structure.camera.unityCamera.ScreenToWorldPoint(screenClickPosition);
        }
    }
}
