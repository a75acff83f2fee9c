/*
 * Rebuilds joint handle widgets for the selected walls when the structure's joint-widget dirty
 * flag is set and createWallState is empty. Update destroys the old children of the widget holder.
 * It then creates one handle for the start joint and one for the end joint of each selected wall,
 * parents it under the holder, registers it as selectable and adds it to the structure's widget
 * list. It clears the flag last, so the rebuild happens once per dirtying.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Walkthrough2D.Sketch
{
    /// <summary>
    /// A class used to create a joint handle representation on hovering.
    /// </summary>
    public class CreateCornerRepresentations : IUpdateWalkthrough2D
    {
        private SketchStructure _sketchStructure;
        private InputState _inputState;
        private Camera _cam { get{ return _sketchStructure.camera.unityCamera; } }
        
        private static float MIN_DIST = 5f;

        public void Update(W2DStructure structure)
        {
            // The structure must be a SketchStructure; any other type gives null here, and the
            // next line throws.
            this._sketchStructure = structure as SketchStructure;
            this._inputState = _sketchStructure.input;

            // While createWallState is not empty, the flag stays set, so the rebuild is put off
            // until the first frame where it is empty.
            if (_sketchStructure.isJointWidgetDirty && _sketchStructure.createWallState.IsEmpty()) {
                // Old handles are destroyed before new ones are made; Unity defers Destroy to the
                // end of the frame, so the old objects still exist while the new handles are
                // added.
                DeleteSelectableJoints();
                CreateSelectableJoints();
                _sketchStructure.isJointWidgetDirty = false;
            }
        }

        private List<WallJoint> GetJoints() {
            return CameraController.self.currentStorey.joints;
        }

        /// <summary>
        /// Iterate through selected walls, and fetch joints from it.
        /// Note : sometimes it can be repeated, so make sure that you check it on caller.
        /// </summary>
        private List<WallJoint> GetJointsInSelectedWalls() {
            
            var joints = new List<WallJoint>();
            // Each selected wall adds both of its joints, so two selected walls that share a
            // corner list that joint twice, and CreateSelectableJoints makes one handle per entry.
            foreach (var selection in _sketchStructure.selectedObjects) {
                if (selection.entity.cached.wallReference != null) {
                    var wall = selection.entity.cached.wallReference.wall;
                    joints.Add(wall.startJoint);
                    joints.Add(wall.endJoint);
                }
            }
            return joints;
        }

        private void CreateSelectableJoints() {
            
            foreach (var joint in GetJointsInSelectedWalls()) {

                HandleWidget jHandle = HandleWidget.Create(WidgetType.JointHandle);
                jHandle.entity.core.transform.SetParent(_sketchStructure.widgetHolder.transform);
                jHandle.SetPos(joint.pt);
                jHandle.AddSelectableHandleOnStructure(_sketchStructure);
                jHandle.GetSelectable().accordionInfo = Selectable.defaultAccordionInfo;
                jHandle.Show(true);

                _sketchStructure.widgets.Add(jHandle);
            }
        }

        private void ShowJointsOnMouseHover() {
            var mousePos = _inputState.clickCurrentScreenPosition;
            foreach (var widget in _sketchStructure.widgets) {
                var pos = widget.entity.core.gameObject.transform.position;
                pos = _cam.WorldToScreenPoint(pos);
                pos.z = 0;
                var dist = Vector3.Distance(pos, mousePos);
                if ((Vector2)pos == mousePos || dist < MIN_DIST) {
                    widget.Show(true);
                }
            }
        }

        private void DeleteSelectableJoints() {
            foreach(Transform child in _sketchStructure.widgetHolder.transform) {
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        private void ShowJointWidgets(bool show) {
            foreach(Transform child in _sketchStructure.widgetHolder.transform) {
                child.gameObject.SetActive(show);
            }
        }
    }
}
