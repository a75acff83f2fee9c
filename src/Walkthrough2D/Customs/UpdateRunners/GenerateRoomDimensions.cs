/*
 * Rebuilds the measured dimension lines of selected interior rooms in sketch mode, but only on
 * frames where the line widget is marked dirty. Update refreshes the existing dimensions, destroys
 * those not marked retain, creates new ones for each selected room and then clears the dirty flag.
 * The sketch structure is held in a field only while Update runs, and the helper methods depend on
 * it. Area labels that this class switches on are recorded so that a later call can switch them
 * off again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D {
    public class GenerateRoomDimensions: IUpdateWalkthrough2D {
        /// <summary>
        /// Set at the start of Update and cleared at its end, so the helper methods below work only
        /// when called from within Update.
        /// </summary>
        SketchStructure _sketcher;

        /// <summary>
        /// Area label objects this runner activated, kept so that exactly these can be deactivated
        /// when the selection changes.
        /// </summary>
        List<GameObject> modifiedRoomLabel = new List<GameObject>();

        public void Update(W2DStructure structure) {
            _sketcher = structure as SketchStructure;
            if(!_sketcher.isLineWidgetDirty) { return; }
            // Refresh can run more than once per frame: once when more than one object is
            // selected, plus once for each selected entity without a Widget. For example, two
            // selected rooms without widgets give three refreshes.
            if(_sketcher.selectedObjects.Count > 1){
                RoomDimensions.Refresh(_sketcher.roomDimensions);
            }
            foreach(Selectable selectable in _sketcher.selectedObjects) {
                if(selectable.entity.GetComponent<Widget>() == null) {
                    RoomDimensions.Refresh(_sketcher.roomDimensions);
                }
            }
            // Destroying before creating keeps retained dimensions in place and avoids duplicates
            // for rooms that are still selected.
            DestroyRoomDimensions();
            CreateRoomDimensions();
            _sketcher.isLineWidgetDirty = false;
            _sketcher = null;
        }

        /// <summary>
        /// For each selected interior room, finds where the horizontal and vertical dimension lines
        /// should start, gets their end points, stores the chosen points on the room and builds a
        /// RoomDimensions with its measure view.
        /// </summary>
        void CreateRoomDimensions() {
            // A pending removed item triggers the no-room form, which switches off the area labels
            // that were turned on earlier.
            if(_sketcher.selectedTracker.removeItem != null) {
                DimensionLabelVisibility();
            }
            foreach(Selectable selectable in _sketcher.selectedObjects) {
                var roomReference = BaseEntity.GetComponent<RoomReference>(selectable.entity);
                if (roomReference != null && roomReference.archRoom.isInterior) {
                    DimensionLabelVisibility(roomReference);
                    var standardStartPt = roomReference.archRoom.GetValidStartPtOfDimensions();
                    // A stored last-known-good point is reused only if it still lies inside the
                    // room; otherwise the room's valid start point is used. The same rule applies
                    // to the vertical line.
                    var hVal = roomReference.archRoom.hasLastKnownGoodPoints 
                                ? roomReference.archRoom.IsPointInRoom(roomReference.archRoom.hLineLastKnownGoodPos) 
                                ? roomReference.archRoom.hLineLastKnownGoodPos : standardStartPt : standardStartPt;
                    var vVal = roomReference.archRoom.hasLastKnownGoodPoints 
                                ? roomReference.archRoom.IsPointInRoom(roomReference.archRoom.vLineLastKnownGoodPos) 
                                ? roomReference.archRoom.vLineLastKnownGoodPos : standardStartPt : standardStartPt;
                    roomReference.archRoom.GetDimensionLineEndPoints(out List<Vector3> hLinePositions, hVal, Vector3.right);
                    roomReference.archRoom.GetDimensionLineEndPoints(out List<Vector3> vLinePositions, vVal, Vector3.forward);
                    // On a room's first build, the shorter line is moved to the longest
                    // perpendicular crossing of the longer one and its end points are recomputed.
                    // For example, with a 5 m horizontal and a 3 m vertical line, only the
                    // vertical line is moved.
                    if(!roomReference.archRoom.hasLastKnownGoodPoints) {
                        var hLineLength = (hLinePositions[1] - hLinePositions[0]).magnitude;
                        var vLineLength = (vLinePositions[1] - vLinePositions[0]).magnitude;
                        if(hLineLength > vLineLength) {
                            vVal = roomReference.archRoom.GetLongestPerpendicularIsectPt(hLinePositions, vVal, Vector3.forward);
                            roomReference.archRoom.GetDimensionLineEndPoints(out vLinePositions, vVal, Vector3.forward);
                        } else {
                            hVal = roomReference.archRoom.GetLongestPerpendicularIsectPt(vLinePositions, hVal, Vector3.right);
                            roomReference.archRoom.GetDimensionLineEndPoints(out hLinePositions, hVal, Vector3.right);
                        }
                    }
                    // The last-saved points are written only once, on the first build, while the
                    // last-known-good points below are overwritten on every rebuild.
                    if(!roomReference.archRoom.hasLastSavedPoints) {
                        roomReference.archRoom.hLineLastSavedPos = hVal;
                        roomReference.archRoom.vLineLastSavedPos = vVal;
                        roomReference.archRoom.hasLastSavedPoints = true;
                    }
                    roomReference.archRoom.hLineLastKnownGoodPos = hVal;
                    roomReference.archRoom.vLineLastKnownGoodPos = vVal;
                    var roomDimension = RoomDimensions.Create(roomReference, _sketcher, hLinePositions, vLinePositions);
                    roomReference.archRoom.hasLastKnownGoodPoints = true; 
                    roomDimension.AddMeasureView(_sketcher);
                    _sketcher.roomDimensions.Add(roomDimension);
                    Debug.Log("Ceiling height: " + roomDimension.roomReference.archRoom.storey.GetCeilingHeight());
                    Debug.Log("Ceiling elevation: " + roomDimension.roomReference.archRoom.storey.GetCeilingElevation());
                    // Creating the measurable here pairs with the Destroy call in
                    // DestroyRoomDimensions.
                    var measureView = BaseEntity.GetComponent<MeasureView>(roomDimension.entity);
                    if(measureView != null) {
                        measureView.measurable.Create();
                    }
                }
            }
        }

        /// <summary>
        /// Given a room, marks it as selected and switches on its area labels, unless either of
        /// them is already visible. labels[2] is shown unless the preference is "Imperial", and
        /// labels[1] unless it is "Metres". Without a room, switches off the recorded labels and
        /// clears the selection.
        /// </summary>
        void DimensionLabelVisibility(RoomReference roomReference = null) {
            if(roomReference != null) {
                SelectedRoom(true, roomReference.archRoom);
                // Labels that were already showing are not recorded, so a later reset never hides
                // labels this class did not switch on.
                if(roomReference.archRoom.labels[1].labelGO.activeSelf || roomReference.archRoom.labels[2].labelGO.activeSelf){
                    return;
                }
                if(MainSystem.userPrefs.roomDMType != "Imperial") {
                    roomReference.archRoom.labels[2].labelGO.SetActive(true);
                    modifiedRoomLabel.Add(roomReference.archRoom.labels[2].labelGO);
                }
                if(MainSystem.userPrefs.roomDMType != "Metres") {
                    roomReference.archRoom.labels[1].labelGO.SetActive(true);
                    modifiedRoomLabel.Add(roomReference.archRoom.labels[1].labelGO);
                }
            } else {
                if(roomReference == null && modifiedRoomLabel.Count > 0) {
                    foreach (GameObject areaLabel in modifiedRoomLabel) {
                        // Unity reports destroyed GameObjects as null, so labels whose rooms have
                        // gone are skipped.
                        if (areaLabel != null)
                        {
                            areaLabel.SetActive(false);
                        }
                    }
                    modifiedRoomLabel.Clear();
                    SelectedRoom(false);
                }
            }
        }

        void DestroyRoomDimensions() {
            // Iterates over a copy because Remove changes roomDimensions during the loop.
            foreach(var rDimension in _sketcher.roomDimensions.ToList()) {
                if(!rDimension.retain) {
                    var measureView = BaseEntity.GetComponent<MeasureView>(rDimension.entity);
                    if(measureView != null) {
                        measureView.measurable.Destroy();
                    }
                    _sketcher.roomDimensions.Remove(rDimension);
                    rDimension.Clean();
                }
            }
            // Resets the labels and the selection even when every dimension is retained.
            DimensionLabelVisibility();
            modifiedRoomLabel.Clear();
            SelectedRoom(false);
        }

        public void SelectedRoom(bool isSelected, ArchRoom room = null) {
            if (isSelected && room != null)
            {
                _sketcher.sketchSelectedRoom = room;
                return;
            }
            _sketcher.sketchSelectedRoom = null;
        }
    }
}
