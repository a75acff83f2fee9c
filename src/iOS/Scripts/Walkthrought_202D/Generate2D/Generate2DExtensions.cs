/*
 * Static helpers for the 2D walkthrough. They build materials by finding a shader by name and
 * setting a colour or texture on it. They check for null in a way that respects Unity's overloaded
 * equality. They reach an entity's core GameObject or Transform. They do plane geometry for
 * snapping a dragged point to an allowed wall direction and for measuring a point's distance from
 * a line.
 */
using Walkthrough2D;
using Walkthrough2D.Sketch;
using UnityEngine;

namespace Walkthrough2D
{
    public static class W2DUtils
    {
        public static Material CreateUnlitMaterial(Color color)
        {
            return new Material(Shader.Find("Unlit/Color")) { color = color };
        }

        public static Material CreateUnlitTransparentMaterial(Color color)
        {
            Material mat = new Material(Shader.Find("Apex/Unlit Transparent"));
            // Uses SetColor on "_Colour" because Material.color writes the "_Color" property,
            // which this shader does not read.
            mat.SetColor("_Colour", color);
            return mat;
        }

        public static Material CreateUnlitTransparentMaterialTexture(Texture texture)
        {
            Material mat = new Material(Shader.Find("Unlit/Transparent"));
            mat.SetTexture("_MainTex", texture);
            return mat;
        }

        /// <summary>
        /// This should work for UI images, gui, and scene objects
        /// </summary>
        public static Material CreateUIUnlitTransparentMaterial(Texture texture)
        {
            Material mat = new Material(Shader.Find("UI/Unlit/Transparent"));
            mat.SetTexture("_MainTex", texture);
            return mat;
        }

        public static bool IsValid(this object obj)
        {
            // Casting to UnityEngine.Object makes == use Unity's overloaded operator, so an object
            // already destroyed counts as invalid even though the reference is not null.
            if (obj is UnityEngine.Object) return (UnityEngine.Object)obj != null;
            return obj != null;
        }

        public static bool IsMissing(this object obj)
        {
            if (obj is UnityEngine.Object) return (UnityEngine.Object)obj == null;
            return obj == null;
        }

        /// <summary>
        /// Resets local position to zero and scale to one after parenting, so the child sits on the
        /// parent's origin. Rotation keeps whatever SetParent leaves it.
        /// </summary>
        public static void SetParentAndFollow(this Transform transform, Transform parent)
        {
            transform.SetParent(parent);
            transform.localPosition = Vector3.zero;
            transform.localScale = Vector3.one;
        }

        public static GameObject GetGameObject(this BaseEntity entity)
        {
            return entity.core.gameObject;
        }

        public static GameObject GetGameObject(this BaseComponent component)
        {
            // Only this overload guards against null. The other GameObject and Transform accessors
            // dereference directly, so they need a non-null argument.
            if (component == null) return null;
            return component.entity.core.gameObject;
        }

        public static Transform GetTransform(this BaseEntity entity)
        {
            return entity.core.transform;
        }

        public static Transform GetTransform(this BaseComponent component)
        {
            return component.entity.core.transform;
        }

        /// <summary>
        /// Keeps the straight-line distance from start to end but swaps the direction for the
        /// closest one allowed by options. For start (0,0,0) and end (3,0,4), the distance is 5,
        /// and a chosen direction of (0,0,1) gives (0,0,5).
        /// </summary>
        internal static Vector3 GetXZAngleSnapPosition(Vector3 end, Vector3 start, WallDirectionOptions options)
        {
            var magnitude = Vector3.Distance(start, end);
            var direction = new VectorDirectable(start, end, true);
            Directable directable = options.GetClosestDirection(direction);
            // With no allowed direction to snap to, the raw end point is returned unchanged.
            if (directable == null) return end;

            var calculatedLocation = directable.direction * magnitude;
            return start + calculatedLocation;
        }

        public static float GetXZDistanceFromLine(Vector3 start, Vector3 end, Vector3 point)
        {
            return GetPointDistanceFromLine(start.To2D(), end.To2D(), point.To2D());
        }

        public static float GetPointDistanceFromLine(Vector2 start, Vector2 end, Vector2 point)
        {
            end -= start;
            point -= start;
            // Both vectors are shifted so that start is the origin. The cross product divided by
            // the line's length then gives the perpendicular distance, whose sign shows the side
            // of the line. For start (0,0), end (2,0) and point (1,3), the size is 6/2 = 3. Equal
            // start and end give a zero divisor.
            var numerator = point.Cross(end);
            return numerator / end.magnitude;
        }
    }
}
