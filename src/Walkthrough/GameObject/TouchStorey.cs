/*
 * Hit-tests a click against the XZ box around the colliders under a storey's preview object,
 * leaving out those on objects whose name contains "handle", and records the distance from the
 * click to the box centre.
 */
using UnityEngine;

namespace Walkthrough2D
{
    /// <summary>
    /// Touched when the click falls inside the plan of a storey in the preview (the extent of its walls and floors).
    /// </summary>
    public sealed class TouchStorey : ITouchable
    {
        GameObject storeyView;
        Camera camera;

        public TouchStorey(GameObject storeyView, Camera camera)
        {
            this.storeyView = storeyView;
            this.camera = camera;
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldClick)
        {
            if (storeyView == null || !storeyView.activeInHierarchy || camera == null)
                return false;

            Bounds bounds = new Bounds();
            bool hasBounds = false;
            foreach (var collider in storeyView.GetComponentsInChildren<Collider>())
            {
                if (collider.gameObject.name.Contains("handle"))
                    continue;

                Bounds colliderBounds = collider.bounds;
                // A zero-size bounds still has a centre and would stretch the box to it, so such
                // colliders are skipped.
                if (colliderBounds.size == Vector3.zero)
                    continue;

                // The first bounds seed the box; encapsulating into the default Bounds would pull
                // the origin in.
                if (hasBounds)
                {
                    bounds.Encapsulate(colliderBounds);
                }
                else
                {
                    bounds = colliderBounds;
                    hasBounds = true;
                }
            }

            if (!hasBounds)
                return false;

            Vector3 center = bounds.center;
            // Distance is set before the inside test, so it is updated for clicks outside the box
            // too.
            distance = new Vector2(worldClick.x - center.x, worldClick.z - center.z).magnitude;
            return worldClick.x >= bounds.min.x && worldClick.x <= bounds.max.x &&
                   worldClick.z >= bounds.min.z && worldClick.z <= bounds.max.z;
        }
    }
}
