/*
 * Hands selection back and forth between a rotation handle and the object it rotates. Show grabs
 * the 3D rotation widget and makes the handle the only selected object. Hide releases it and
 * restores the rotated object as the only selection. The structure is used as a sketch structure
 * if it is one, otherwise as a preview structure.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    public class SelectRotationWidget : ISelect
    {


        private bool _isSelected;
        public bool isSelected
        {
            get
            {
                return _isSelected;
            }
        }

        SketchStructure _sketcher;
        Walkthrough2D.Preview.PreviewStructure _preview;
        Rotation2DWidget _rotation2DWidget;
        Selectable _rotatedObjectSelectable;
        public SelectRotationWidget(W2DStructure structure, Rotation2DWidget rotation2DWidget, Selectable rotatedObjectSeletable)
        {
            _isSelected = false;
            // If the structure is neither type, both casts stay null, and Show and Hide only grab
            // and release the widget.
            _sketcher = structure as SketchStructure;
            _preview = structure as Preview.PreviewStructure;
            _rotation2DWidget = rotation2DWidget;
            _rotatedObjectSelectable = rotatedObjectSeletable;
        }

        public void Hide()
        {
            _isSelected = false;
            _rotation2DWidget.rotation3DWidget.Release();

            if (_sketcher != null)
            {
                _sketcher.selectedObjects.Clear();
                _sketcher.selectedObjects.Add(_rotatedObjectSelectable);
                return;
            }

            if (_preview != null)
            {
                _preview.selectedObjects.Clear();
                _preview.selectedObjects.Add(_rotatedObjectSelectable);
            }
        }

        public void Show()
        {
            // Repeated Show calls are ignored, so Grab runs once per selection. Hide has no such
            // guard.
            if (_isSelected)
                return;

            _isSelected = true;
            _rotation2DWidget.rotation3DWidget.Grab();


            if (_sketcher != null)
            {
                _sketcher.selectedObjects.Clear();
                _sketcher.selectedObjects.Add(_rotation2DWidget.GetSelectable());
                return;
            }

            if (_preview != null)
            {
                _preview.selectedObjects.Clear();
                _preview.selectedObjects.Add(_rotation2DWidget.GetSelectable());
            }
        }
    }
}
