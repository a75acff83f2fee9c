using UnityEngine;

namespace Walkthrough2D
{
    /// <summary>
    /// Touched when the click ray hits the handle of a shown 2D rotation widget.
    /// </summary>
    public sealed class TouchRotationWidget : ITouchable
    {
        W2DStructure structure;
        Camera camera;
        Rotation2DWidget widget;

        public TouchRotationWidget(W2DStructure structure, Camera camera, Rotation2DWidget widget)
        {
            this.structure = structure;
            this.camera = camera;
            this.widget = widget;
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldClick)
        {
            if (structure == null || !structure.isActive)
                return false;
            if (widget == null || widget.go == null || !widget.go.activeInHierarchy)
                return false;

            Ray ray = camera.ScreenPointToRay(camera.WorldToScreenPoint(worldClick));
            var colliders = widget.go.GetComponentsInChildren<Collider>();
            foreach (var collider in colliders)
            {
                RaycastHit hit;
                if (collider.Raycast(ray, out hit, Mathf.Infinity))
                {
                    distance = Vector3.Distance(worldClick, widget.GetPos());
                    return true;
                }
            }

            if (colliders.Length > 0)
                return false;

            var touchBounds = new TouchBounds(widget.go);
            bool isTouched = touchBounds.IsTouched(worldClick);
            distance = touchBounds.distance;
            return isTouched;
        }
    }
}
