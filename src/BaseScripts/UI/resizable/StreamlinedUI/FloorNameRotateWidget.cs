/*
 * Rotates a floor name label by dragging a handle around the label's centre. OnInitialMove stores
 * the handle position, the centre and the label's starting Z angle. Move adds the angle between
 * the starting handle direction and the current pointer direction, both flattened to the
 * horizontal plane. Utils.SnapToMultiple then adjusts the result before it is applied.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch {
	internal class FloorNameRotateWidget : IMovable
	{
		private FloorName floorName;
		private Transform transform;
		private HandleWidget handle;
		private float startAngle;

		public bool multi {
			get;
			set;
		}

		public Vector3 center {
			get;
			set;
		}

		public Vector3 initialWorldClickPosition {
			get;
			set;
		}

		public FloorNameRotateWidget (FloorName floorName, HandleWidget handle)
		{
			this.floorName = floorName;
			this.transform = floorName.GetTransform ();
			this.handle = handle;
		}

		public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
		{
			initialWorldClickPosition = handle.go.transform.position;
			center = transform.position;
			startAngle = transform.localEulerAngles.z;
		}

		public void Move(Vector3 position, W2DStructure sketcher)
		{
			Vector3 posHandle = initialWorldClickPosition - center;
			posHandle.y = 0;
			Vector3 posMouse = position - center;
			posMouse.y = 0;

			// The angle is added to the angle at drag start, so the turn is measured from the
			// start of the drag and not from the last frame.
			float zAngle = startAngle + Utils.Angle (posHandle, posMouse);
			Utils.SnapToMultiple (ref zAngle, 45, 5);
			floorName.SetAngle (zAngle);
		}

		public void OnStop(Vector3 position, W2DStructure sketcher)
		{
		}
	}
}
