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

            Bounds bounds;
            if (!TryGetTextBounds(out bounds))
                return false;

            var center = bounds.center;
            distance = new Vector2(worldClick.x - center.x, worldClick.z - center.z).magnitude;

            return worldClick.x >= bounds.min.x && worldClick.x <= bounds.max.x &&
                   worldClick.z >= bounds.min.z && worldClick.z <= bounds.max.z;
        }

        static readonly Vector3[] corners = new Vector3[4];

        bool TryGetTextBounds(out Bounds bounds)
        {
            bounds = new Bounds();
            bool hasBounds = false;

            foreach (var text in label.labelGO.GetComponentsInChildren<TextMeshPro>())
            {
                if (string.IsNullOrEmpty(text.text) || !text.gameObject.activeInHierarchy)
                    continue;

                var rect = text.transform as RectTransform;
                if (rect == null)
                    continue;

                rect.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    if (hasBounds)
                    {
                        bounds.Encapsulate(corner);
                    }
                    else
                    {
                        bounds = new Bounds(corner, Vector3.zero);
                        hasBounds = true;
                    }
                }
            }

            return hasBounds;
        }
    }
}
