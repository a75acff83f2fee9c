/*
 * Selection behavior for a room dimension line: showing it highlights the owning room and sets the
 * dimension's retain flag, and hiding clears that flag.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    public class SelectLineWidget : ISelect
    {
        bool _isSelected;
        Selectable _selected;
        LineWidget _widget;
        RoomDimensions _roomDimension;

        public bool isSelected { get { return _isSelected; } }

        public SelectLineWidget(RoomDimensions roomDimension, Widget widget)
        {
            _roomDimension = roomDimension;
            _widget = widget as LineWidget;
        }

        public void Hide()
        {
            this._roomDimension.retain = false;
            _isSelected = false;
        }

        public void Show()
        {
            this._roomDimension.roomReference.GetSelectable().highlight.Show();
            this._roomDimension.retain = true;
            _isSelected = true;
        }
    }
}
