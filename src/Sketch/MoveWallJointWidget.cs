/*
 * Drags a wall joint by its handle. Start begins the joint move, records the handle position as
 * click and center, and fires onJointHandleSelect. Move passes the pointer on with a snap distance
 * converted from on-screen centimetres to world units. The handle is repositioned to the joint's
 * point in a later callback, and OnStop ends the move through the static WallJoint.EndMove.
 */
using System;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
	// Handles WallJoint Widget MoveInteractions
	public class MoveWallJointWidget : IMovable
	{
		/// <summary>
		/// Invoked each time a joint drag starts; MoveSelectedWallCurveWidget hooks in here to hide
		/// its handle.
		/// </summary>
		public static Action onJointHandleSelect;

		public V3 center { get; set; }
		public V3 initialWorldClickPosition { get; set; }
		public bool multi { get; set; }

		private WallJoint joint;
		private HandleWidget _widget;

		public MoveWallJointWidget(WallJoint wallJoint, HandleWidget widget)
		{
			joint = wallJoint;
			_widget = widget;
		}

		public void OnInitialMove(V3 offsetFromCenter, W2DStructure sketcher)
		{
			joint.StartMove();
			initialWorldClickPosition = _widget.go.transform.position;
			center = initialWorldClickPosition;
			onJointHandleSelect?.Invoke();
		}

		public void OnStop(V3 position, W2DStructure sketcher)
		{
			WallJoint.EndMove();
		}

		public void Move(V3 position, W2DStructure sketcher)
		{
			float distToSnap = CameraController.self.moveHandleSnapDistCM;
			distToSnap = CameraController.self.ScreenCMToWorld(distToSnap);
			joint.Move (position, true, null, true, distToSnap);

			// Reads joint.pt in the sketch's next-frame late update rather than right after the
			// move call.
			CameraController.self.sketch.NextFrameLateUpdate(() => {
				_widget.SetPos(joint.pt);
			});
		}
	}
}
