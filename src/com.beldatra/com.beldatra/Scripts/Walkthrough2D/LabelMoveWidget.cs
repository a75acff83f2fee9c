/*
 * Drags a room label across the plan by a handle, keeping both the label's offset from the pointer
 * and its height, and stores the final placement on the room when the drag stops.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
	public class LabelMoveWidget : IMovable
	{
        /// <summary>
        /// Static, so it holds the widget passed to the most recent constructor call, and
        /// OnInitialMove reads that one.
        /// </summary>
        public static HandleWidget _widget;
	    private RoomLabelBase roomLabel;
		public Vector3 center
		{
			set;
			get;
		}

		public Vector3 initialWorldClickPosition
		{
			get;
			set;
		}

		public bool multi
		{
			get;
			set;
		}

		public LabelMoveWidget(RoomLabelBase iRoomLabel, HandleWidget widget)
		{
		    roomLabel = iRoomLabel;
            _widget = widget;
		}

        public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
        {
            initialWorldClickPosition = _widget.go.transform.position;
            center = roomLabel.roomLabel.GetTransform().position;
            roomLabel.StopAllLabelEdits();
            roomLabel.roomLabel.HideRoomTypePanel();
        }

        public void OnStop(Vector3 position, W2DStructure sketcher)
        {
            PlaceableRoomLabel placement = roomLabel.roomLabel.placement;

            roomLabel.room.SetLabelPlacement(placement, position);
            // Recomputed on stop from where the label now sits.
            roomLabel.room.isLabelInsideBuilding = roomLabel.room.IsPointInRoom(roomLabel.roomLabel.GetTransform().position);
            roomLabel.roomLabel.ShowRoomTypePanel();
        }

        public void Move(Vector3 position, W2DStructure sketcher)
        {
            Transform roomLabelTransform = roomLabel.roomLabel.GetTransform();
            // Adds the label-minus-handle offset captured at drag start, so the label does not
            // jump to the pointer; label at (2,0,3), handle at (3,0,3) and pointer at (5,0,3) put
            // the label at (4,0,3).
            position += center - initialWorldClickPosition;
            position.y = roomLabelTransform.position.y;
            roomLabelTransform.position = position;
        }
    }
}
