/*
 * Handles selection for an image in the preview. Selecting it spawns rotate, move and resize
 * handle widgets around its renderer, and deselecting destroys them. Each handle is wired to a
 * LabelWidgetUpdater for placement, a SelectWidget for picking and a movable that drags the image.
 * When a drag stops, the image's position ratio, angle and scale are written back through
 * MainSystem.
 */
using System.Collections.Generic;
using UnityEngine;
using Walkthrough2D.Preview;

namespace Walkthrough2D.Sketch
{
    public class SelectImage : ISelect
    {
        PreviewStructure _previewStructure = null;
        Renderer _renderer;

        ImageReference _imgReference;
        List<HandleWidget> _widgets;

        bool _isSelected = false;
        public bool isSelected
        {
            get
            {
                return _isSelected;
            }
        }

        public SelectImage(PreviewStructure structure, ImageReference imgReference)
        {
            _previewStructure = structure;
            _imgReference = imgReference;
            // Takes the first Renderer found on the image object or its children, and the handles
            // are placed against it.
            _renderer = _imgReference.gameObject.GetComponentInChildren<Renderer>();
            _isSelected = false;
        }
        void ShowWidgets(bool show)
        {
            // Does nothing when the image does not show widgets, which matches Show creating none
            // in that case.
            if (!_imgReference.isWidgetsShown)
                return;
            if (_widgets != null)
            {
                foreach (var w in _widgets)
                {
                    w.Show(show);
                }
            }
        }

        public void Hide()
        {
            _isSelected = false;
            ShowWidgets(false);
            // The handle objects are destroyed and the list is cleared, so the next Show builds a
            // fresh set.
            if (_widgets != null)
            {
                foreach (var w in _widgets)
                {
                    GameObject.Destroy(w.GetGameObject());
                }

                _widgets.Clear();
            }
        }

        public void Show()
        {
            _isSelected = true;
            // Selection state is set before this check, so an image without widgets still reports
            // as selected.
            if (!_imgReference.isWidgetsShown)
                return;
            _widgets = new List<HandleWidget>();
            // Three passes: 0 is rotate at ratio (0,0), 1 is move at (0.5,0) and 2 is resize at
            // (1,0), with the ratio handed to LabelWidgetUpdater as the placement.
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

                // An immovable image gets only the rotate and resize handles. Type and ratio are
                // already chosen at this point, so skipping here leaves the other two passes
                // intact.
                if (!_imgReference.isMovable && i == 1) { continue; }

                var widget = HandleWidget.Create(type);
                widget.GetTransform().SetParent(_previewStructure.widgetHolder.transform);
                widget.SetWidgetColor(color);
                widget.AddWidgetOnStructure(_previewStructure);
                widget.AddSelectableOnMovementWidgetOnStructure(_previewStructure, false);

                //LabelWidgetUpdater
                var lwu = widget.go.GetComponent<LabelWidgetUpdater>();
                lwu.handle = widget;
                lwu.renderer = _renderer;
                lwu.placementRatio = ratio;
                // Rotate and resize handles turn with the label, and the move handle does not.
                lwu.rotateWithLabel = type == WidgetType.Rotate || type == WidgetType.Resize;

                //Selectable & Movable
                var selectWidget = new SelectWidget(MainSystem.shared.preview.isOnPreviewMode ? MainSystem.shared.w2dStructure : _previewStructure, widget.GetSelectable());
                var en = widget.entity;
                en.AddSelectable((ISelect)selectWidget);
                IMovable movable = null;

                if (type == WidgetType.Move)
                {
                    // Each movable reports the end of a drag through onStopAction, which calls
                    // SaveTransformMeta so the transform is saved when a drag stops.
                    movable = new MoveWidget(_imgReference, widget);
                    (movable as MoveWidget).onStopAction += this.SaveTransformMeta;
                }
                else if (type == WidgetType.Rotate)
                {
                    movable = new RotateWidget(_imgReference, widget);
                    (movable as RotateWidget).onStopAction += this.SaveTransformMeta;
                }
                else if (type == WidgetType.Resize)
                {
                    movable = new ResizeWidget(_imgReference, widget);
                    (movable as ResizeWidget).onStopAction += this.SaveTransformMeta;
                }

                if (movable != null) en.AddSelectable((ISelect)movable);

                widget.Show(true);
                _widgets.Add(widget);
                // The handle is also registered in the preview structure's own widget list,
                // besides this object's list.
                _previewStructure.widgets.Add(widget);
            }
        }

        public void SaveTransformMeta()
        {
            // Keyed by the image object's name, passing the current ratio position, angle and
            // scale with a false flag.
            MainSystem.shared.SetImageReferenceValue(_imgReference.gameObject.name, _imgReference.ratioPos, _imgReference.angle, _imgReference.scale, false);
        }


    }
}
