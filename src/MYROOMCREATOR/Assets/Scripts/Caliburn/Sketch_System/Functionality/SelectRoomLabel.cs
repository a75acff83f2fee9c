/*
 * Drives selection of a room label. The first Show selects all of the room's labels, registers a
 * highlight selectable and builds rotate, move and resize handle widgets bound to the label. A
 * repeat Show while already selected switches to label editing instead. Hide reads the current
 * touch to tell whether the cross or menu button was pressed: the cross restores the stored text,
 * and the menu keeps the selection alive. The widgets list is stored on the selector reached
 * through RoomNameSelector, so handles created from one instance are destroyed through the same
 * shared list.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Walkthrough2D.Sketch
{
    public sealed class SelectRoomLabel : ISelect
    {
        W2DStructure _sketcher;
        private RoomLabelBase _roomLabel;
        private List<HandleWidget> _widgets;
        public RoomLabelBase iRoomLabel { get { return this._roomLabel; } }

        public bool isSelected { get; private set; }
        /// <summary>
        /// Both accessors go through RoomNameSelector, which needs the name label's selectable to
        /// carry a SelectRoomLabel as its select.
        /// </summary>
        public List<HandleWidget> widgets { get { return RoomNameSelector()._widgets; } set { RoomNameSelector()._widgets = value; } }
        bool canEditLabel;
        bool canShowRoomType;

        public string name
        {
            get
            {
                // When the name label has no selectable, the literal text "null" is returned
                // rather than a null reference.
                Selectable selectable = _roomLabel.roomLabel.GetSelectable();
                if (selectable == null)
                {
                    return "null";
                }
                return selectable.name;
            }
        }

        public SelectRoomLabel(W2DStructure sketcher, RoomLabelBase roomLabel, bool canShowRoomType = true, bool canEditLabel = true)
        {
            _sketcher = sketcher;
            _roomLabel = roomLabel;
            isSelected = false;
            this.canShowRoomType = canShowRoomType;
            this.canEditLabel = canEditLabel;
        }

        public RoomLabel RoomNameLabel()
        {
            return _roomLabel.roomLabel;
        }
        public SelectRoomLabel RoomNameSelector()
        {
            return RoomNameLabel().GetSelectable().select as SelectRoomLabel;
        }

        public void Show()
        {
            // A second Show on an already selected label starts editing if allowed, and hides the
            // room type panel if allowed.
            if (isSelected)
            {
                if (canEditLabel)
                {
                    _roomLabel.EditLabel();
                }

                if (canShowRoomType)
                {
                    _roomLabel.roomLabel.HideRoomTypePanel();
                }
                
                return;
            }

            // The room is checked before isSelected is set; if it already reports a selected
            // label, this instance only marks itself selected and builds nothing.
            bool isOtherLabelSelected = _roomLabel.room.IsLabelSelected(null);
            isSelected = true;
            if (isOtherLabelSelected) { return; }

            _roomLabel.room.SelectAllLabels(_sketcher);

            RoomLabel roomNameLabel = RoomNameLabel();
            IHighlight hilight = new HighlightRoomLabel(roomNameLabel);
            Selectable selectable = roomNameLabel.entity.AddSelectable(hilight);
            _sketcher.selectables.Add(selectable);

            widgets = new List<HandleWidget>();

            // Each index is compared with HandleType values, and any index that is neither Rotate
            // nor Move becomes Resize; the x placement ratios handed to LabelWidgetUpdater are 0,
            // 0.5 and 1.
            for (int i = 0; i < 3; ++i)
            {
                WidgetType widgetType;
                Vector2 placementRatio;
                Color color = UITheme.Colors.scene_widgets.color;

                if (i == (int)HandleType.Rotate)
                {
                    widgetType = WidgetType.Rotate;
                    placementRatio = new Vector2(0, 0);
                }
                else if (i == (int)HandleType.Move)
                {
                    widgetType = WidgetType.Move;
                    placementRatio = new Vector2(.5f, 0);
                }
                else
                {
                    widgetType = WidgetType.Resize;
                    placementRatio = new Vector2(1, 0);
                }

                HandleWidget widget = HandleWidget.Create(widgetType);
                widget.GetTransform().SetParent(_sketcher.widgetHolder.transform);
                widget.SetWidgetColor(color);

                widget.AddWidgetOnStructure(_sketcher);
                widget.AddSelectableOnMovementWidgetOnStructure(_sketcher, false);
                LabelWidgetUpdater updater = widget.go.GetComponent<LabelWidgetUpdater>();
                updater.roomLabel = _roomLabel.roomLabel;
                updater.handle = widget;
                updater.placementRatio = placementRatio;
                // The rotate and resize handles turn with the label, while the move handle does
                // not.
                updater.rotateWithLabel = widgetType == WidgetType.Rotate || widgetType == WidgetType.Resize;

                ISelect selectWidget;

                // In preview mode the widget's select is bound to the shared main structure
                // instead of this sketcher.
                if (MainSystem.shared.preview.isOnPreviewMode)
                {
                    selectWidget = new SelectWidget(MainSystem.shared.w2dStructure, widget.GetSelectable());
                }
                else
                {
                    selectWidget = new SelectWidget(_sketcher, widget.GetSelectable());
                }

                var entity = widget.entity;
                entity.AddSelectable(selectWidget);

                IMovable movable = null;

                // Each handle gets a movable of its own type that acts on the room label when
                // dragged.
                if (widgetType == WidgetType.Move)
                {
                    movable = new LabelMoveWidget(_roomLabel, widget);
                }
                else if (widgetType == WidgetType.Rotate)
                {
                    movable = new LabelRotateWidget(_roomLabel, widget);
                }
                else if (widgetType == WidgetType.Resize)
                {
                    movable = new LabelResizeWidget(_roomLabel, widget);
                }

                if (movable != null)
                {
                    entity.AddSelectable(movable);
                }

                widget.Show(true);
                widgets.Add(widget);
                _sketcher.widgets.Add(widget);
            }

            if (canShowRoomType)
            {
                // The room type panel is opened one frame later through Utils.CallMethodNextFrame
                // rather than immediately.
                Utils.CallMethodNextFrame(delegate
                {
                    roomNameLabel.ShowRoomTypePanel();
                });
            }
        }

        private bool IsMousePtInBtn(UnityEngine.UI.Button btn)
        {
            if (btn == null) { return false; }
            RectTransform rt = btn.GetComponent<RectTransform>();
            try
            {
                Vector2 pt = ApexTouch.touchPos;
                // The touch point becomes an offset from the button position divided by the canvas
                // scale; for example, touch (110,50), button (100,50) and scale 2 give (5,0),
                // tested against the rect.
                pt -= (Vector2)rt.position;
                pt /= UIHelper.canvasScaleFactor;
                Rect cachedRect = rt.rect;

                return cachedRect.Contains(pt);
            }
            catch (System.IndexOutOfRangeException)
            {
                Debug.LogError("Something went wrong on room label selection.");
                return false;
            }
        }

        public void Hide()
        {
            Button crossBtn = _roomLabel.GetCrossButton();
            Button menuBtn = _roomLabel.menuButton;
            // A cross press counts only on the frame the touch began, and it puts the stored text
            // back into the input field before editing stops.
            if (crossBtn != null && ApexTouch.touchBegan && IsMousePtInBtn(crossBtn))
            {
                _roomLabel.editLabelInputField.inputField.text = _roomLabel.GetStoredText();
            }
            bool selectingMenu = IsMousePtInBtn(menuBtn);
            // A touch on the menu button leaves editing and the room type panel open.
            if (!selectingMenu)
            {
                _roomLabel.StopLabelEdit();
                _roomLabel.roomLabel.HideRoomTypePanel();
            }
            // If the room still reports a selected label for this sketcher, or the menu was
            // pressed, all labels are reselected and the widgets and isSelected are left
            // unchanged.
            if (_roomLabel.room.IsLabelSelected(_sketcher) || selectingMenu)
            {
                _roomLabel.room.SelectAllLabels(_sketcher);
                return;
            }

            if (widgets != null)
            {
                foreach (HandleWidget widget in widgets)
                {
                    GameObject.Destroy(widget.GetGameObject());
                }

                // Setting the shared list to null lets the next first Show build fresh handles.
                widgets = null;
            }

            isSelected = false;
        }
    }
}
