/*
 * Hit-tests a click on a flight of stairs, first by a ray against its enabled collider and
 * otherwise by a point-in-polygon test of its outline in the XZ plane.
 */
using UnityEngine;

namespace Walkthrough2D
{
    /// <summary>
    /// Touched when the click falls on the 2D outline of a flight of stairs.
    /// </summary>
    public sealed class TouchStairs : ITouchable
    {
        Camera camera;
        UpStairsBuilder builder;

        public TouchStairs(Camera camera, UpStairsBuilder builder)
        {
            this.camera = camera;
            this.builder = builder;
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldClick)
        {
            if (builder == null)
                return false;

            if (builder.collider != null && builder.collider.enabled)
            {
                Ray ray = camera.ScreenPointToRay(camera.WorldToScreenPoint(worldClick));
                RaycastHit hit;
                if (builder.collider.Raycast(ray, out hit, Mathf.Infinity))
                {
                    // A collider hit reports a distance of zero.
                    distance = 0f;
                    return true;
                }
            }

            Vector3[] outline = builder.outline;
            // Fewer than three points enclose no area.
            if (outline == null || outline.Length < 3)
                return false;

            return IsInsideXZ(outline, worldClick);
        }

        bool IsInsideXZ(Vector3[] polygon, Vector3 point)
        {
            bool inside = false;
            Vector3 center = Vector3.zero;
            // Even-odd rule: each edge whose z range straddles the click and whose crossing lies
            // on the click's +x side flips inside. The division is only reached when a.z and b.z
            // lie on different sides, so b.z - a.z is never zero.
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Vector3 a = polygon[i], b = polygon[j];
                center += a;
                if ((a.z > point.z) != (b.z > point.z) &&
                    point.x < (b.x - a.x) * (point.z - a.z) / (b.z - a.z) + a.x)
                {
                    inside = !inside;
                }
            }
            // Distance goes to the average of the outline points and is set whether or not the
            // click is inside.
            center /= polygon.Length;
            distance = new Vector2(point.x - center.x, point.z - center.z).magnitude;
            return inside;
        }
    }
}
