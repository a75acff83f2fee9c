/*
 * Moves a floor name label while its handle is dragged. OnInitialMove records where the handle and
 * the label are. Move then keeps the label at the same offset from the pointer that it had from
 * the handle, and stays on the label's original height.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch {
	internal class FloorNameMoveWidget : IMovable
	{
		private FloorName floorName;
		private Transform transform;
		private HandleWidget handle;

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

		public FloorNameMoveWidget (FloorName floorName, HandleWidget handle)
		{
			this.floorName = floorName;
			this.transform = floorName.GetTransform ();
			this.handle = handle;
		}
		public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
		{
			initialWorldClickPosition = handle.go.transform.position;
			center = transform.position;
		}

		public void Move(Vector3 position, W2DStructure sketcher)
		{
			// With the handle at (2,0,2) and the label at (0,0,0), a pointer at (5,0,5) places the
			// label at (3,0,3).
			position += center - initialWorldClickPosition;
			position.y = center.y;
			floorName.SetPosition (position);
		}

		public void OnStop(Vector3 position, W2DStructure sketcher)
		{
		}
	}
}
