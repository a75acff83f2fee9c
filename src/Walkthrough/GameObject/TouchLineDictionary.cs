/*
 * Hit-tests a click against the XZ rectangle spanned by the points of all active 3D lines in the
 * dictionary, and records the distance from the click to the rectangle's centre.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
    /// <summary>
    /// Touched when the click falls inside the top-down (XZ) extent of a set of named 3D vector lines (an object's symbol).
    /// </summary>
    public sealed class TouchLineDictionary : ITouchable
    {
        Dictionary<string, VectorLine> lines;

        public TouchLineDictionary(Dictionary<string, VectorLine> lines)
        {
            this.lines = lines;
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldClick)
        {
            if (lines == null)
                return false;

            bool hasPoint = false;
            Vector2 min = Vector2.zero, max = Vector2.zero;

            foreach (var line in lines.Values)
            {
                // 2D lines and inactive lines are left out of the extent.
                if (line == null || line.is2D || !line.active)
                    continue;

                foreach (var point in line.points3)
                {
                    // The first point seeds min and max, so the origin is only included when a
                    // point lies there.
                    if (!hasPoint)
                    {
                        min = max = new Vector2(point.x, point.z);
                        hasPoint = true;
                        continue;
                    }
                    min = Vector2.Min(min, new Vector2(point.x, point.z));
                    max = Vector2.Max(max, new Vector2(point.x, point.z));
                }
            }

            // With no usable point nothing is touched and distance is left unchanged.
            if (!hasPoint)
                return false;

            Vector2 click = new Vector2(worldClick.x, worldClick.z);
            // Points spanning x 0..4 and z 2..6 give the centre (2,4); a click at (2,1) is
            // outside, at distance 3.
            distance = (click - (min + max) * 0.5f).magnitude;
            return click.x >= min.x && click.x <= max.x && click.y >= min.y && click.y <= max.y;
        }
    }
}
