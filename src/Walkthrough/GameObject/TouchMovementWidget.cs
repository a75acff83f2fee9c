/*
 * Hit-tests a click against a shown move widget's box collider by casting a ray from the camera
 * through the clicked point, falling back to the widget object's bounds when there is no collider.
 */
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    /// <summary>
    /// Touched when the click ray hits the box collider of a shown move widget.
    /// </summary>
    public sealed class TouchMovementWidget : ITouchable
    {
        Camera camera;
        Widget widget;
        BoxCollider collider;

        public TouchMovementWidget(Camera camera, Widget widget, BoxCollider collider)
        {
            this.camera = camera;
            this.widget = widget;
            this.collider = collider;
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldClick)
        {
            if (widget == null || widget.go == null || !widget.go.activeInHierarchy)
                return false;

            if (collider == null)
                return new TouchBounds(widget.go).IsTouched(worldClick);

            // The world click is turned back into screen space so the ray starts at the camera and
            // passes through it.
            Ray ray = camera.ScreenPointToRay(camera.WorldToScreenPoint(worldClick));
            RaycastHit hit;
            if (!collider.Raycast(ray, out hit, Mathf.Infinity))
                return false;

            // Distance is measured in 3D to the widget's position, not across the plan.
            distance = Vector3.Distance(worldClick, widget.GetPos());
            return true;
        }
    }
}
