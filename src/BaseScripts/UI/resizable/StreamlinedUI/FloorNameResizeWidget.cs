/*
 * Scales a floor name label by dragging a handle. OnInitialMove records the handle position, the
 * label centre and the starting scale, and starts a long undo action. Move scales by the ratio of
 * the pointer's horizontal distance from the centre to the handle's starting distance. OnStop
 * passes the old and new scale on to the other labels.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Walkthrough2D.Sketch {
	internal class FloorNameResizeWidget : IMovable
	{
		private FloorName floorName;
		private Transform transform;
		private HandleWidget handle;

		private float origScale;
		private float scale;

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

		public FloorNameResizeWidget (FloorName floorName, HandleWidget handle)
		{
			this.floorName = floorName;
			this.transform = floorName.GetTransform ();
			this.handle = handle;
		}


		public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
		{
			initialWorldClickPosition = handle.go.transform.position;
			center = transform.position;
			origScale = floorName.scale;
			UndoAction.StartLongAction ();
		}

		public void Move(Vector3 position, W2DStructure sketcher)
		{
			// Height is ignored, so only distance in the horizontal plane counts.
			Vector3 posHandle = initialWorldClickPosition - center;
			posHandle.y = 0;
			float sizeInitialHandle = posHandle.magnitude;
			posHandle = position - center;
			posHandle.y = 0;
			float sizeNewHandle = posHandle.magnitude;

			// Measured from the start of the drag, not from the last frame: a handle 2 units from
			// the centre dragged to 3 units gives origScale × 1.5.
			scale = origScale * sizeNewHandle / sizeInitialHandle;
			floorName.SetScale (scale);
		}

        public void OnStop(Vector3 position, W2DStructure sketcher)
        {
            // If Move never ran, scale keeps the value from the last drag, or 0 before any drag.
            floorName.ApplyResizeToOtherLabels(origScale, scale);
        }
    }
}
