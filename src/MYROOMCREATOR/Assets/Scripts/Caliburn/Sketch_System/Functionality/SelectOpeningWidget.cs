/*
 * Moves the sketch selection between an opening and its widget: Show makes the widget selectable
 * the only selected object, and Hide gives that sole selection back to the target. The MeasureView
 * passed in is only stored and exposed.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    public class SelectOpeningWidget : ISelect
    {
        bool _isSelected;
        SketchStructure _sketcher;
        Selectable _targetSelectable;
        Selectable _widgetSelectable;

        public bool isSelected { get { return _isSelected; } }
        public Selectable widgetSelectable { get { return _widgetSelectable; } }
        public Selectable targetSelectable { get { return _targetSelectable; } }
        public MeasureView viewMeasurable { get; private set; }

        public SelectOpeningWidget(SketchStructure sketcher, Selectable targetSelectable, Selectable widgetSelectable, MeasureView view)
        {
            _sketcher = sketcher;
            _targetSelectable = targetSelectable;
            _widgetSelectable = widgetSelectable;
            viewMeasurable = view;
        }

        public void Hide()
        {
            _isSelected = false;
            _sketcher.selectedObjects.Clear();
            _sketcher.selectedObjects.Add(_targetSelectable);
        }

        public void Show()
        {
            // The guard keeps a repeated Show from clearing and rebuilding the selection; Hide has
            // no such guard and resets the selection each time.
            if(_isSelected)
            {
                return;
            }

            _isSelected = true;
            _sketcher.selectedObjects.Clear();
            _sketcher.selectedObjects.Add(_widgetSelectable);
        }
    }
}
