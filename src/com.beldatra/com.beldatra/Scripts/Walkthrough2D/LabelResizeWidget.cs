/*
 * Scales a room label as a handle is dragged toward or away from the label's centre, in proportion
 * to the horizontal distance from that centre. On stop, other labels are rescaled only in the
 * preview structure.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
	public class LabelResizeWidget : IMovable
	{
        public static HandleWidget _widget;
	    private RoomLabelBase roomLabel;

	    private float origScale = 1;
	    private float scale;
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

		public LabelResizeWidget(RoomLabelBase iRoomLabel, HandleWidget widget)
		{
		    roomLabel = iRoomLabel;
            _widget = widget;
		}

        public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
        {
            initialWorldClickPosition = _widget.go.transform.position;
            center = roomLabel.roomLabel.GetTransform().position;
            // Baseline that the distance ratio multiplies; also passed to ApplyResizeToOtherLabels
            // on stop.
            origScale = roomLabel.room.roomLabelScale;
            roomLabel.StopAllLabelEdits();
            roomLabel.roomLabel.HideRoomTypePanel();

            // Starts a long undo action and turns off the label's visibility check for the length
            // of the drag; OnStop turns the check back on.
            UndoAction.StartLongAction();
            roomLabel.roomLabel.allowVisiblityCheck = false;
        }

        public void OnStop(Vector3 position, W2DStructure sketcher)
        {
            // Only the preview structure rescales the other labels, from the old and new scale.
            if (sketcher is Walkthrough2D.Preview.PreviewStructure)
            {
                roomLabel.room.ApplyResizeToOtherLabels(origScale, scale);
            }

            roomLabel.roomLabel.ShowRoomTypePanel();
            roomLabel.roomLabel.allowVisiblityCheck = true;
        }

        public void Move(Vector3 position, W2DStructure sketcher)
        {
            Vector3 startVector = initialWorldClickPosition - center;
            startVector.y = 0;
            float startMag = startVector.magnitude;

            startVector = position - center;
            startVector.y = 0;
            var curMag = startVector.magnitude;

            // Ratio of current to starting horizontal distance from the centre; origScale 1 with
            // the handle 2 units from the centre and the pointer now 3 units away gives a scale of
            // 1.5.
            scale = origScale * curMag / startMag;
            roomLabel.room.SetLabelScale(scale);
            roomLabel.room.SetAsUserResized();
        }
    }
}
