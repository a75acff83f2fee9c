using UnityEngine;

namespace Walkthrough2D
{
    /// <summary>
    /// Touched when the click ray hits the ring of a shown 2D rotation widget (RotationWidget.Raycast).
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

            // the ring's band only, as the 3D view hits it: a click inside it is on the object
            Ray ray = camera.ScreenPointToRay(camera.WorldToScreenPoint(worldClick));
            RaycastHit hit;
            if (!widget.rotation3DWidget.Raycast(ray, out hit))
                return false;
            distance = Vector3.Distance(worldClick, widget.GetPos());
            return true;
        }
    }
}
