/*
 * Keeps a handle widget at a fixed on-screen size and places it at a chosen spot on a room label,
 * renderer or floor name. Each frame it first scales itself from `cmSize`, then takes bounds from
 * whichever target is set. It then picks a point inside those bounds from `placementRatio`, pushes
 * it past the edges and clamps it. Finally it rotates that point about the target's transform and
 * hands it to `handle`. When the room's label bounds cannot be read, the last good bounds are
 * reused.
 */
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    public class LabelWidgetUpdater : MonoBehaviour
    {
        public RoomLabel roomLabel;
        public HandleWidget handle;
        public Renderer renderer;
        public FloorName floorName;

        public float cmSize = 0.8f;
        public float padding = 1.2f;

        /// <summary>
        /// Width of the first child's collider as measured in Start; it is the baseline for
        /// `resizeFactor`, so it must not be zero.
        /// </summary>
        private float origSize = 1;
        public Vector2 placementRatio = Vector2.zero;

        public bool rotateWithLabel;

        private Bounds prevBounds;

        private void Start()
        {
            // The widget needs at least one child, and that first child needs a Collider, or Start
            // fails.
            var child = transform.GetChild(0).GetComponent<Collider>();
            origSize = child.bounds.size.x;

            prevBounds = default;
        }

        private void Update()
        {
            var size = CameraController.self.ScreenCMToWorld(cmSize, 5f);

            // Example: origSize 2 and size 0.5 give a uniform scale of 0.25, so the measured
            // collider width maps to 0.5 world units.
            var resizeFactor = size / origSize;

            transform.localScale = new Vector3(resizeFactor, resizeFactor, resizeFactor);

            Bounds bounds = default;

            // The three sources are checked in order, and each later one overwrites `bounds`:
            // floorName beats renderer, and renderer beats the room label.
            if (roomLabel != null)
            {
                var room = roomLabel.room;

                if (room == null || !room.GetLocalLabelBounds(out bounds))
                {
                    // Falls back to the last valid bounds when the room is gone or has no label
                    // bounds, so the handle does not jump.
                    bounds = prevBounds;
                }
            }

            if (renderer != null)
            {
                bounds = renderer.bounds;
            }

            if (floorName != null)
            {
                bounds = floorName.bc.bounds;
            }

            // Default or flat bounds skip all placement, so the handle stays where it was last
            // set.
            if (bounds.size.x > 0 && bounds.size.z > 0)
            {
                prevBounds = bounds;

                var half = size / 2;
                // `half` is taken before padding, so the edge push uses the plain half-size while
                // the clamps below use the padded size; for example size 1 and padding 1.2 give
                // half 0.5 and size 1.2.
                size *= padding;

                var newCenter = bounds.center;
                // A ratio of 0 maps to the min edge, 1 to the max edge and 0.5 to the centre;
                // Mathf.Lerp clamps t, so a ratio of 2 also lands on the max edge.
                newCenter.x = Mathf.Lerp(bounds.min.x, bounds.max.x, placementRatio.x);
                newCenter.z = Mathf.Lerp(bounds.min.z, bounds.max.z, placementRatio.y);

                Transform originTransform;

                if (roomLabel != null)
                {
                    originTransform = roomLabel.GetTransform();
                }

                else if (floorName != null)
                {
                    originTransform = floorName.GetTransform();
                }
                else
                {
                    // This branch is reached only with a renderer set, because with no source
                    // `bounds` stays default and the size check above fails.
                    originTransform = renderer.gameObject.transform;
                }

                if (originTransform == null)
                {
                    return;
                }

                // The label's z rotation is turned into a rotation about the vertical y axis, with
                // the sign flipped.
                var rot = -originTransform.localEulerAngles.z;
                var eulerRot = Quaternion.Euler(0, rot, 0);

                if (rotateWithLabel)
                    transform.localEulerAngles = new Vector3(0, rot, 0);

                var diff = newCenter - originTransform.position;

                //this fixes issue where rooms are cumulative zoomed in
                diff *= originTransform.localScale.x;

                // Floor names keep the unscaled bounds point; the other targets use the offset
                // rescaled by the origin's x scale.
                if (floorName == null)
                    newCenter = originTransform.position + diff;

                // At ratio 0 or 1 the point moves half a widget outward, so the widget sits beside
                // the edge rather than on it.
                if (placementRatio.x <= 0)
                {
                    newCenter.x -= half;
                }
                else if (placementRatio.x >= 1)
                {
                    newCenter.x += half;
                }

                if (placementRatio.y <= 0)
                {
                    newCenter.z -= half;
                }
                else if (placementRatio.y >= 1)
                {
                    newCenter.z += half;
                }

                //clamp, don't go away from bounds
                if (placementRatio.x <= 0 && newCenter.x > bounds.center.x - size)
                {
                    newCenter.x = bounds.center.x - size;
                }

                if (placementRatio.x >= 1 && newCenter.x < bounds.center.x + size)
                {
                    newCenter.x = bounds.center.x + size;
                }

                if (placementRatio.y <= 0 && newCenter.z > bounds.center.z - size)
                {
                    newCenter.z = bounds.center.z - size;
                }

                if (placementRatio.y >= 1 && newCenter.z < bounds.center.z + size)
                {
                    newCenter.z = bounds.center.z + size;
                }

                // A ratio.x of exactly 2 adds one more padded size to the right, on top of the
                // max-side placement.
                if (placementRatio.x == 2)
                {
                    newCenter.x += size;
                }

                // The final offset from the origin is rotated by `eulerRot`, so the placement
                // turns with the label about its origin.
                diff = newCenter - originTransform.position;
                diff = eulerRot * diff;
                newCenter = originTransform.position + diff;

                handle.SetPos(newCenter);
            }
        }
    }
}
