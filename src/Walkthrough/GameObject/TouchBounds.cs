/*
 * Hit-tests a click in the top-down plan against the combined bounds of one or more objects, using
 * their enabled non-empty renderers and falling back to their colliders. It records the XZ
 * distance from the click to the bounds centre whenever bounds exist, inside or not.
 */
using UnityEngine;

namespace Walkthrough2D
{
    /// <summary>
    /// Touched when the click falls inside the top-down (XZ) bounds of the renderers of the given objects.
    /// </summary>
    public sealed class TouchBounds : ITouchable
    {
        GameObject[] targets;

        public TouchBounds(GameObject target) : this(new GameObject[] { target })
        {
        }

        public TouchBounds(GameObject[] targets)
        {
            this.targets = targets;
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldClick)
        {
            Bounds bounds;
            // With no active target and nothing drawn or collidable, nothing is touched and
            // distance keeps its previous value.
            if (!TryGetBounds(out bounds))
                return false;

            // Height is ignored and edges count as inside: bounds from (0,0) to (2,4) in XZ and a
            // click at (1,1) is inside, at distance 1 from the centre (1,2).
            bool isInside = worldClick.x >= bounds.min.x && worldClick.x <= bounds.max.x &&
                            worldClick.z >= bounds.min.z && worldClick.z <= bounds.max.z;

            var center = bounds.center;
            distance = new Vector2(worldClick.x - center.x, worldClick.z - center.z).magnitude;
            return isInside;
        }

        bool TryGetBounds(out Bounds bounds)
        {
            bounds = new Bounds();
            bool hasBounds = false;

            foreach (var target in targets)
            {
                if (target == null || !target.activeInHierarchy)
                    continue;

                foreach (var renderer in target.GetComponentsInChildren<Renderer>())
                {
                    if (!renderer.enabled || renderer.bounds.extents == Vector3.zero)      // nothing drawn (no sprite or mesh): its colliders are touched
                        continue;
                    Encapsulate(ref bounds, ref hasBounds, renderer.bounds);
                }

                // hasBounds carries over between targets, so colliders are read only while no
                // earlier target has given bounds.
                if (hasBounds)
                    continue;

                foreach (var collider in target.GetComponentsInChildren<Collider>())
                {
                    Encapsulate(ref bounds, ref hasBounds, collider.bounds);
                }
            }

            return hasBounds;
        }

        /// <summary>
        /// The first bounds replace the default Bounds, whose centre at the origin would otherwise
        /// be pulled into the box.
        /// </summary>
        static void Encapsulate(ref Bounds bounds, ref bool hasBounds, Bounds other)
        {
            if (hasBounds)
            {
                bounds.Encapsulate(other);
            }
            else
            {
                bounds = other;
                hasBounds = true;
            }
        }
    }
}
