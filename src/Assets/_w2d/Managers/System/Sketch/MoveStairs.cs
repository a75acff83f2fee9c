/*
 * Moves stairs by delegating to a MovePlaceobject in move mode for the stairs' 3D object. Before
 * delegating, OnInitialMove saves the current touch object for later restoration and points the
 * touch state at the stairs object. OnStop lets the inner mover finish the drop, then on the next
 * frame hides and shows the highlight and shows the 2D stairs' selection again.
 */
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
    public class MoveStairs : IMovable
    {
		/// <summary>
		/// Tracks the live 3D object position rather than a stored value.
		/// </summary>
		public V3 center                     { get { return movePlaceobject.objectInfo.transform.position; } }
		public V3 initialWorldClickPosition { get; set; }
		public bool multi                    { get; set; }

		private Stairs mainStairs;
		private Stairs2D stairs;
		private MovePlaceobject movePlaceobject;
		private IHighlight highlight;

		private CameraController cc { get { return CameraController.self; } }

		public MoveStairs(Stairs2D stairs, IHighlight highlight)
		{
			this.stairs = stairs;
			this.highlight = highlight;
			movePlaceobject = new MovePlaceobject(stairs.stairs3D.GetObjectInfo(), false);
		}

        public void OnInitialMove(V3 offsetFromCenter, W2DStructure sketcher = null)
        {
	        movePlaceobject.orig3DTouchObject = cc.touchingObj;
	        cc.touchingObj = movePlaceobject.objectInfo.gameObject;
	        movePlaceobject.OnInitialMove(offsetFromCenter, sketcher);
        }

        public void Move(V3 position, W2DStructure structure = null)
        {
	        movePlaceobject.Move(position, structure);
        }

        public void OnStop(V3 position, W2DStructure structure = null)
        {
	        movePlaceobject.OnStop(position, structure);
	        // Deferred a frame so the highlight and selection are shown again after the drop has
	        // been handled.
	        Utils.CallMethodNextFrame(() => {
		        highlight.Hide();
		        highlight.Show();
		        stairs.GetSelectable().select.Show();
	        });
        }
    }
}
