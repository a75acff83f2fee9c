namespace Walkthrough2D
{
	using UnityEngine;
	using Walkthrough2D.Sketch;

	public sealed class MoveObject2D : IMovable
	{
		/// <summary>
		/// Gets the center of this moveable selectable state.
		/// </summary>
		public Vector3 center
		{
			get { return info.transform.position; }
		}

		/// <summary>
		/// Intial mouse/touch position of this movable state.
		/// </summary>
		public Vector3 initialWorldClickPosition { get; set; }

		/// <summary>
		/// Determines whether this selectable state is multiple selection.
		/// </summary>
		public bool multi { get; set; }

		/// <summary>
		/// The target object info.
		/// </summary>
		private ObjectInfo info { get { return movePlaceobject.objectInfo; } }

		/// <summary>
		/// The camera controller component.
		/// </summary>
		private CameraController cc { get { return CameraController.self; } }

		/// <summary>
		/// The physical/movement handler.
		/// </summary>
		private MovePlaceobject movePlaceobject;

		/// <summary>
		/// The relative highlight component.
		/// </summary>
		IHighlight highlight;

		/// <summary>
		/// Initializes a new instance of the <see cref="MoveObject2D"/> class.
		/// </summary>
		/// <param name="objectInfo">Object info.</param>
		public MoveObject2D(ObjectInfo objectInfo, Object2D object2D, IHighlight highlight)
		{
			movePlaceobject = new MovePlaceobject(objectInfo, false);
			this.highlight = highlight;
		}

		/// <summary>
		/// Actions done during initial move.
		/// </summary>
		public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher = null)
		{
			movePlaceobject.orig3DTouchObject = cc.touchingObj;
			cc.touchingObj = movePlaceobject.objectInfo.gameObject;
			movePlaceobject.OnInitialMove(offsetFromCenter, sketcher);
		}

		/// <summary>
		/// Actions done during object is being moved (by dragging, etc)
		/// </summary>
		public void Move(Vector3 position, W2DStructure sketcher = null)
		{
			movePlaceobject.Move(position, sketcher);
		}

		/// <summary>
		/// Do once this selected state is idle again.
		/// </summary>
		public void OnStop(Vector3 position, W2DStructure sketcher = null)
		{
			movePlaceobject.OnStop(position, sketcher);
			Utils.CallMethodNextFrame(()=>
			{
				highlight.Hide();
				highlight.Show();
			});
		}
	}
}
