/*
 * Turns a floor name label's selection into on-screen handle widgets and removes them again. Show
 * sets the selection flag and, when the floor name allows widgets, builds rotate, move and resize
 * handles under the preview structure's widget holder. Each handle is tied to the label through
 * its LabelWidgetUpdater and gets a select behaviour plus a matching floor-name behaviour. Hide
 * clears the flag and goes through ShowWidgets, which destroys the handles this selection created
 * and empties its list.
 */
using UnityEngine;
using System.Collections.Generic;
using Walkthrough2D.Preview;


namespace Walkthrough2D.Sketch
{
    public class SelectFloorName : ISelect
    {
        PreviewStructure _previewStructure = null;

        public FloorName _floorName { get; private set; }
        public bool isSelected { get; private set; }

        /// <summary>
        /// Handles built by the latest Show. Null until Show has run once with widgets allowed, and
        /// emptied again by ShowWidgets.
        /// </summary>
        List<HandleWidget> _widgets;

        public SelectFloorName(PreviewStructure previewStructure, FloorName floorName)
        {
            _previewStructure = previewStructure;
            _floorName = floorName;
            isSelected = false;
        }

        public void Hide()
        {
            isSelected = false;

            ShowWidgets(false);

        }


        public void Show()
        {
            isSelected = true;

            // When the floor name has widgets turned off, the selection flag is still set but no
            // handles are made.
            if (!_floorName.isWidgetsShown)
                return;

            _widgets = new List<HandleWidget>();

            // The index picks the handle: 0 is rotate at the label's left edge (ratio 0,0), 1 is
            // move at its middle (0.5,0) and 2 is resize at its right edge (1,0).
            for (int i = 0; i < 3; i++)
            {
                WidgetType type;
                Vector2 ratio;
                var color = UITheme.Colors.scene_widgets.color;
                if (i == 0)
                {
                    type = WidgetType.Rotate;
                    ratio = new Vector2(0, 0);
                }
                else if (i == 1)
                {
                    type = WidgetType.Move;
                    ratio = new Vector2(0.5f, 0);
                }
                else
                {
                    type = WidgetType.Resize;

                    ratio = new Vector2(1, 0);
                }

                var widget = HandleWidget.Create(type);
                widget.GetTransform().SetParent(_previewStructure.widgetHolder.transform);
                widget.SetWidgetColor(color);
                widget.AddWidgetOnStructure(_previewStructure);
                widget.AddSelectableOnMovementWidgetOnStructure(_previewStructure, false);

                //LabelWidgetUpdater
                var lwu = widget.go.GetComponent<LabelWidgetUpdater>();
                lwu.handle = widget;
                lwu.placementRatio = ratio;
                lwu.floorName = _floorName;
                // Only the rotate and resize handles turn with the label; the move handle does
                // not.
                lwu.rotateWithLabel = type == WidgetType.Rotate || type == WidgetType.Resize;

                //Selectable & Movable
                var selectWidget = new SelectWidget(MainSystem.shared.preview.isOnPreviewMode ? MainSystem.shared.w2dStructure : _previewStructure, widget.GetSelectable());

                var en = widget.entity;

                en.AddSelectable((ISelect)selectWidget);

                IMovable movable = null;

                if (type == WidgetType.Move)
                {
                    movable = new FloorNameMoveWidget(_floorName, widget);
                }
                else if (type == WidgetType.Rotate)
                {
                    movable = new FloorNameRotateWidget(_floorName, widget);

                }
                else if (type == WidgetType.Resize)
                {
                    movable = new FloorNameResizeWidget(_floorName, widget);
                }

                // Each handle's entity ends up with two selectables: the generic select widget and
                // the floor-name behaviour for its type.
                if (movable != null) en.AddSelectable((ISelect)movable);

                widget.Show(true);
                _widgets.Add(widget);
                _previewStructure.widgets.Add(widget);
            }

          
        }

        void ShowWidgets(bool show)
        {
            // Same guard as Show, so with widgets turned off no handles are touched.
            if (!_floorName.isWidgetsShown)
                return;

            if (_widgets != null)
            {
                foreach (var w in _widgets)
                {
                    w.Show(show);
                }
            }

            if (_widgets == null)
                return;

            foreach (var w in _widgets)
            {
                GameObject.Destroy(w.GetGameObject());
            }

            _widgets.Clear();
        }
    }
}
