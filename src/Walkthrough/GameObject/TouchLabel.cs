using TMPro;
using UnityEngine;

namespace Walkthrough2D
{
    /// <summary>
    /// Touched when the click falls on the text of a room label (room name, metric or imperial area).
    /// </summary>
    public sealed class TouchLabel : ITouchable
    {
        RoomLabelBase label;

        public TouchLabel(RoomLabelBase label)
        {
            this.label = label;
        }

        public float distance { get; private set; }

        public bool IsTouched(Vector3 worldClick)
        {
            if (label == null || label.labelGO == null || !label.labelGO.activeInHierarchy)
                return false;

            Bounds bounds = label.lastValidBounds;     // the text's own bounds: its rect is much larger
            if (bounds.size == Vector3.zero)
                return false;

            var center = bounds.center;
            distance = new Vector2(worldClick.x - center.x, worldClick.z - center.z).magnitude;

            return worldClick.x >= bounds.min.x && worldClick.x <= bounds.max.x &&
                   worldClick.z >= bounds.min.z && worldClick.z <= bounds.max.z;
        }
    }
}
