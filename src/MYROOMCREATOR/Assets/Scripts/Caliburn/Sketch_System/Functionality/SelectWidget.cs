/*
 * Selection behavior for a handle widget: showing it makes the widget the selected object while
 * keeping room label selections, and hiding it clears the whole selection.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    public class SelectWidget : ISelect
    {
        W2DStructure _sketcher;
        Selectable _widgetSelectable;

        bool _isSelected;
        public bool isSelected { get { return _isSelected; } }
        public Selectable widgetSelectable { get { return _widgetSelectable; } }

        public SelectWidget(W2DStructure sketcher, Selectable widgetSelectable)
        {
            _sketcher = sketcher;
            _widgetSelectable = widgetSelectable;
        }

        public void Hide()
        {
            _isSelected = false;
            _sketcher.selectedObjects.Clear();
        }

        public void Show()
        {
            _isSelected = true;

            // Iterates backward so RemoveAt does not shift unvisited entries; null entries, the
            // widget itself and room labels stay, for example wall, label, widget becomes label,
            // widget.
            for (int i = _sketcher.selectedObjects.Count - 1; i >= 0; --i)
            {
                var item = _sketcher.selectedObjects[i];

                if (item != null && item != _widgetSelectable && !(item.select is SelectRoomLabel))
                {
                    _sketcher.selectedObjects.RemoveAt(i);
                }
            }

            // Added only when absent, so the widget never appears twice in the selection.
            if (!_sketcher.selectedObjects.Contains(_widgetSelectable))
                _sketcher.selectedObjects.Add(_widgetSelectable);
        }
    }
}
