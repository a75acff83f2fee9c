/*
 * Selection behavior for a wall handle widget: selecting only sets a flag, while deselecting
 * rebuilds the wall's measurement display and destroys the handle itself.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    public class SelectHandleWidget : ISelect
    {
        bool _isSelected;

        Selectable _selectable;
        WallReference _wallRef;
        MeasureView _view;
        
        public bool isSelected { get { return _isSelected; } }

        public SelectHandleWidget(Selectable selected, WallReference wallRef)
        {
            _selectable = selected;
            _wallRef = wallRef;
            _view = _wallRef.entity.GetComponent<MeasureView>();
        }

        public void Hide()
        {
            if(_view != null)
            {
                // Curve rise and run labels are removed and the measurement rebuilt only when the
                // wall has a MeasureView holding a WallMeasurable.
                WallMeasurable measure = _view.measurable as WallMeasurable;
                if (measure != null)
                {
                    measure.DestroyCurveRiseRun();
                    measure.Recreate();
                }
            }
            
            _isSelected = false;
            // Hiding cannot be undone: the handle's GameObject is destroyed, so this selection
            // cannot be shown again.
            GameObject.Destroy(_selectable.entity.core.gameObject);
        }

        public void Show()
        {
            _isSelected = true;
        }
    }
}
