/*
 * Rotates a room label about its centre by the angle the pointer sweeps from the handle's starting
 * position, snapping the result, and saves the label's final z angle on the room when the drag
 * stops.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
	public class LabelRotateWidget : IMovable
	{
	    public static HandleWidget _widget;
	    private RoomLabelBase roomLabel;

	    /// <summary>
	    /// The label's z rotation at drag start; Move adds the whole swept angle to it instead of
	    /// accumulating per frame.
	    /// </summary>
	    private float startAngle;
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

		public LabelRotateWidget(RoomLabelBase iRoomLabel, HandleWidget widget)
		{
		    roomLabel = iRoomLabel;
            _widget = widget;
		}

        public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
        {
            initialWorldClickPosition = _widget.go.transform.position;
            Transform roomLabelTransform = roomLabel.roomLabel.GetTransform();
            center = roomLabelTransform.position;
            startAngle = roomLabelTransform.localEulerAngles.z;
            roomLabel.StopAllLabelEdits();
            roomLabel.roomLabel.HideRoomTypePanel();
        }

        public void OnStop(Vector3 position,W2DStructure sketcher)
        {
            float angle = roomLabel.roomLabel.GetTransform().localEulerAngles.z;

            roomLabel.room.SetLabelAngle(angle);
            roomLabel.roomLabel.ShowRoomTypePanel();
        }

        public void Move(Vector3 position, W2DStructure sketcher)
        {
            // Both vectors are flattened to the horizontal plane before the angle between them is
            // measured.
            Vector3 startVector = initialWorldClickPosition - center;
            startVector.y = 0;

            Vector3 curVector = position - center;
            curVector.y = 0;

            float rotateValue = startAngle + Utils.Angle(startVector, curVector);
            // Snapping happens before the angle is applied, so the rotation shown and the value
            // saved in OnStop are the snapped one.
            Utils.SnapToMultiple(ref rotateValue, 45f, 5f);
            Transform roomLabelTransform = roomLabel.roomLabel.GetTransform();
            roomLabelTransform.localEulerAngles = new Vector3(0f, 0f, rotateValue);
        }
    }
}
