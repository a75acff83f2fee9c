/*
 * Resizes a placed object or stairs by dragging an edge handle, using the camera controller's
 * scale widget. It wraps a MovePlaceobject in resize mode. OnInitialMove lets that mover open the
 * undo step, then swaps the controller's start hit point and touch object for the widget's. Move
 * casts a ray from the current screen point into the scale widget and refreshes its target. OnStop
 * puts the object down, restores the saved start hit point, hands the stop to the inner mover and
 * finalises the scaling.
 */
using UnityEngine;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
    public class MoveResizeWidget : IMovable
    {
		private readonly InputState input;
		private readonly ResizeEdgeWidget widget;
		private Transform widgetTransform;
		private MovePlaceobject movePlaceobject;

		public V3 center                     { get { return widgetTransform.position; } }
		public V3 initialWorldClickPosition { get; set; }
		public Selectable selectable         { get; private set; }
		public bool multi                    { get; set; }

        public Stairs2D stairs2D {
	        get { return selectable.entity.GetComponent<Stairs2D>(); }
        }

        public Object2D object2D {
	        get { return selectable.entity.GetComponent<Object2D>(); }
        }

        /// <summary>
        /// Stairs take precedence: when the selectable holds Stairs2D, the info comes from its 3D
        /// stairs, otherwise from Object2D.
        /// </summary>
        public ObjectInfo info {
	        get {
		        if (stairs2D != null)
			        return stairs2D.stairs3D.GetObjectInfo();

		        return object2D.objectInfo;
	        }
        }

        V3 current3DStartHitPt;
        bool needsRevert;
        SketchStructure sketch;
        V3 curClickScreenPos { get { return sketch.input.clickCurrentScreenPosition; } }
        CameraController cc { get { return CameraController.self; } }
        ScaleWidget scaleWidget { get { return cc.scaleWidget; } }

        public MoveResizeWidget(SketchStructure sketch, Selectable selectable, ResizeEdgeWidget widget, InputState input)
        {
	        this.sketch = sketch;
            this.selectable = selectable;
            this.widget = widget;
            this.input = input;
            widgetTransform = widget.createdWidget.GetTransform();

			movePlaceobject = new MovePlaceobject(info, true);
		}

        public void OnInitialMove(V3 offsetFromCenter, W2DStructure sketcher = null)
        {
            movePlaceobject.OnInitialMove(offsetFromCenter, sketcher);
            needsRevert = false;
            // Captured after the inner call set touchingObj to the object itself, so OnStop hands
            // that object back as the sketch selection.
            movePlaceobject.orig3DTouchObject = cc.touchingObj;

            // Saved here and restored in OnStop; meanwhile the start hit point is the click
            // projected to ground height.
            current3DStartHitPt = cc.startHitPt;
			V3 clickPos = sketcher.GetWorldClickPosition(input.clickStartScreenPosition);
			clickPos.y = 0;
			cc.startHitPt = clickPos;
			cc.touchingObj = widget.widget3D;
			scaleWidget.StartScaling();
        }

        public void Move(V3 position, W2DStructure sketcher = null)
        {
	        // Does nothing while the widget is hidden.
	        if (!widgetTransform.gameObject.activeSelf)
				return;

			cc.CollisionCheck(movePlaceobject.objectInfo.gameObject, true);

            Ray ray = sketcher.camera.unityCamera.ScreenPointToRay(curClickScreenPos);

            scaleWidget.DoScaling(ray);

			GameObject orig = null;

			if (stairs2D != null)
				orig = CameraController.GetMainObject(stairs2D.stairs3D.gameObject);
			else {
				orig = CameraController.GetMainObject(info.gameObject);
				cc.InformFor2DRefresh(orig);
			}

			cc.scaleWidget.UpdateWidgetTarget(orig);

            // The inner Move runs only when the scale widget reports no scaling; in resize mode it
            // does its bookkeeping without repositioning the object.
            if (!scaleWidget.isScaling)
            	movePlaceobject.Move(position, sketcher);

            info.OnMoved(ref position);
        }

        public void OnStop(V3 position, W2DStructure sketcher = null)
        {
            // Put down only when in bounds; the inner OnStop then decides between reverting and
            // keeping.
            if (!cc.isObjectOutOfBounds) {
				movePlaceobject.objectInfo.PutDown(cc.touchingParent, true, true);
            }
            cc.startHitPt = current3DStartHitPt;

            GameObject orig = null;
            if (stairs2D != null)
	            orig = CameraController.GetMainObject(stairs2D.stairs3D.gameObject);
            else {
	            orig = CameraController.GetMainObject(info.gameObject);
            }

            if (stairs2D != null)
				stairs2D.stairs3D.RequestGeometryUpdate();

			// Order matters here: selection is restored before the inner stop, PostScale runs
			// after it, and the widget target is updated last.
			scaleWidget.SetSketchSelection(movePlaceobject.orig3DTouchObject);
			movePlaceobject.OnStop(position, sketcher);

			cc.scaleWidget.PostScale(movePlaceobject.objectInfo.gameObject);

			cc.scaleWidget.UpdateWidgetTarget(orig);
		}
    }
}
