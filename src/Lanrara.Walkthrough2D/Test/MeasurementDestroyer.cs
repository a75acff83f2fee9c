/*
 * Collects the Vectrosity measurement lines that belong to one holder GameObject and parents their
 * rects under it. It destroys them all at once, either on request or when the holder itself is
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D {
    /// <summary>
    /// Owns the measurement help lines drawn under a holder, and destroys them together.
    /// </summary>
    public class MeasurementDestroyer : MonoBehaviour {
        private readonly List<VectorLine> lines = new List<VectorLine>();

        public static MeasurementDestroyer GetOrAdd(GameObject holder) {
            return UIHelper.AddOrGet<MeasurementDestroyer>(holder);
        }

        public void AddLine(VectorLine line) {
            if (line == null) return;
            lines.Add(line);
            if (line.rectTransform != null) {
                line.rectTransform.SetParent(transform, true);
            }
        }

        public List<VectorLine> GetChildLines() {
            // Returns a copy, so a caller iterating it is unaffected when DestroyChildren clears
            // the list.
            return new List<VectorLine>(lines);
        }

        public void DestroyChildren() {
            VectorLine.Destroy(lines);
            lines.Clear();
        }

        private void OnDestroy() {
            DestroyChildren();
        }
    }
}
