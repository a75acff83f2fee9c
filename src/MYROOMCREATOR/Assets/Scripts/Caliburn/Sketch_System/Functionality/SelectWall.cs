/*
 * Selection behavior for a wall: showing it creates a draggable handle at each of the wall's
 * joints and turns on its rise and run, curve and selection measurements; hiding destroys those
 * handles and turns the selection state off. Joint handles are neither created nor destroyed while
 * WallJoint.isMoving is set, so a joint being dragged keeps its handle.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Walkthrough2D.Sketch
{
    public class SelectWall : ISelect
    {
        SketchStructure _sketcher;
        WallReference _wallRef;

        /// <summary>
        /// Null until the joints are shown and reset to null after they are destroyed, so a second
        /// DestroyCornerJoints does nothing.
        /// </summary>
        List<HandleWidget> _widgets;
        bool _isSelected;

        public bool isSelected { get { return _isSelected; } }

        public SelectWall(SketchStructure sketcher, WallReference wallRef)
        {
            _sketcher = sketcher;
            _wallRef = wallRef;

            _isSelected = false;
        }

        public void Hide()
        {
            if (!WallJoint.isMoving) // hide joint widget if joint is not on the move
            {
                DestroyCornerJoints();
            }

            MeasureView view = BaseEntity.GetComponent<MeasureView>(_wallRef.entity);

            if (view != null)
            {
                WallMeasurable vm = view.measurable as WallMeasurable;
                vm.DestroyCurveRiseRun();
                vm.UpdateSelectionState(false);
            }

            _isSelected = false;
        }

        public void Show()
        {
            if (!WallJoint.isMoving) // show joint widget if joint is not on the move
            {
                ShowCornerJoints();
            }

            MeasureView view = BaseEntity.GetComponent<MeasureView>(_wallRef.entity);

            if (view != null)
            {
                var vm = view.measurable as WallMeasurable;
                vm.ShowRiseAndRunMeasurements(); // show rise run
                vm.ShowCurveMeasurments();
                vm.UpdateSelectionState(true);
            }

            _isSelected = true;
        }

        public void DestroyCornerJoints()
        {
            if (_widgets != null)
            {
                foreach (HandleWidget widget in _widgets)
                {
                    GameObject.Destroy(widget.GetGameObject());
                }

                _widgets = null;
            }
        }

        public void ShowCornerJoints()
        {
            _widgets = new List<HandleWidget>();

            foreach (var joint in _wallRef.wall.GetJoints())
            {
                // Null joints get no handle.
                if (joint != null)
                {
                    var widget = HandleWidget.Create(WidgetType.JointHandle);
                    // Each handle sits under the sketch's widget holder, is registered on the
                    // structure as a movable widget, and is placed at the joint's point.
                    widget.GetTransform().SetParent(_sketcher.widgetHolder.transform);
                    widget.SetWidgetColor(UITheme.Colors.scene_widgets.color);

                    widget.AddWidgetOnStructure(_sketcher);
                    widget.AddSelectableOnMovementWidgetOnStructure(_sketcher, false);

                    widget.SetPos(joint.pt);

                    var entity = widget.entity;
                    // SelectWidget makes clicking the handle select it alone, and
                    // MoveWallJointWidget, linked to the tracked joint, drags the joint.
                    entity.AddSelectable(new SelectWidget(_sketcher, widget.GetSelectable()));
                    entity.AddSelectable(new MoveWallJointWidget(joint, widget)).SetElement(SceneTrackers.GetWallJoint(joint));

                    widget.Show(true);
                    _widgets.Add(widget);
                }
            }
        }

    }
}
