/*
 * Places a flat TextMeshPro label, such as the DOWN marker, beside a stair. SetRenderingData only
 * stores the inputs and raises a flag. Refresh creates the holder and text object on first use,
 * then applies the stored data once, so a second Refresh without new data changes nothing. The
 * holder is parented to the given object and tipped 90° about X. The text is placed 0.35 beyond
 * the start point and turned to follow the stair direction.
 */
using UnityEngine;
using TMPro;

namespace Walkthrough2D
{

    public class StairsDirectionText : ViewRefresher
    {
        /// <summary>
        /// Serves both as the text's distance from the start point and as the height of its bounds.
        /// </summary>
        private const float LENGTH = 0.35f;

        private GameObject textHolder;
        private RectTransform textTransform;

        public Vector2 textBoundSize { get; private set; }
        public GameObject createdView { get; private set; }
        public TextMeshPro textMeshPro { get; private set; }

        private bool hasNewRenderData;
        private Transform parent;
        private Color color;
        private string text;
        private float width;
        private Vector3 startPt;
        private Vector3 nextPt;
        private Vector3 delta;

        public StairsDirectionText()
        {
            this.hasNewRenderData = false;
        }

        public void SetRenderingData(GameObject parent, Vector3 startPt, Vector3 nextPt,
                                     float width, Vector3 delta, string text, Color color)
        {
            this.parent = parent.transform;
            this.color = color;
            this.text = text;
            this.width = width;
            this.delta = delta;
            this.startPt = startPt;
            this.nextPt = nextPt;

            this.hasNewRenderData = true;
        }

        public void Refresh()
        {
            this.InitializeHolders();
            this.ApplyUpdate();
        }

        public void Hide()
        {
            if (this.textMeshPro == null) { return; }
            var color = this.textMeshPro.color;
            color.a = 0f;
            this.textMeshPro.color = color;
        }

        private void InitializeHolders()
        {
            // Both objects are created once and kept, so the parent and colour from the first
            // SetRenderingData stay in effect.
            this.textHolder = this.textHolder != null ? this.textHolder : GenerateHolder(this.parent);
            this.textTransform = this.textTransform != null ? this.textTransform : GenerateTextRenderer(this.text, this.color);
        }

        private void ApplyUpdate()
        {
            if (this.hasNewRenderData) { this.hasNewRenderData = false; }
            else { return; }

            this.textMeshPro.text = this.text;
            this.textBoundSize = new Vector2(this.width, LENGTH);
            this.SetTransform(this.startPt, this.nextPt);
            this.SetRotation(this.delta);
        }

        private GameObject GenerateHolder(Transform textParent)
        {
            var go = this.createdView = new GameObject("TextHolder");
            go.transform.SetParentAndFollow(textParent);
            go.transform.Rotate(90f, 0f, 0f);
            return go;
        }

        private RectTransform GenerateTextRenderer(string text, Color color)
        {
            var textGO = new GameObject("DirectionText");

            this.textMeshPro = textGO.AddComponent<TextMeshPro>();
            this.textMeshPro.fontSizeMin = 2f;
            this.textMeshPro.fontSizeMax = 4f;
            this.textMeshPro.enableAutoSizing = true;
            this.textMeshPro.alignment = TextAlignmentOptions.Center;

            this.textMeshPro.color = color;
            this.textMeshPro.enableWordWrapping = true;

            return this.textMeshPro.rectTransform;
        }

        private void SetTransform(Vector3 start, Vector3 nextPt)
        {
            // When the points nearly coincide, the text is not moved and, on a first update, is
            // not yet parented to the holder.
            if (Utils.AlmostEqual(start, nextPt)) { return; }
            // dir points from nextPt back to start, so the text lands past the start edge.
            // Example: start (0,0,0) and next (0,0,1) place it at (0,0,-0.35).
            var dir = (start - nextPt).normalized;

            this.textTransform.SetParent(this.textHolder.transform);
            // The rotation is reset before SetRotation because Rotate is relative, and turns would
            // otherwise add up across updates.
            this.textTransform.localRotation = Quaternion.identity;
            this.textTransform.position = start + (dir * LENGTH);

            this.textTransform.sizeDelta = this.textBoundSize;
        }

        private void SetRotation(Vector3 delta)
        {
            // A delta with no horizontal part leaves the rotation unchanged.
            if (!Utils.AlmostZero(delta.x) || !Utils.AlmostZero(delta.z))
            {
                float angle = Mathf.Atan2(delta.z, delta.x) * Mathf.Rad2Deg;
                if (angle < 0f) { angle += 360f; }
                // Angles above 179 get an extra half turn, so opposite directions end in the same
                // orientation. For example, +z gives 90, and -z gives 270 + 180 = 450, which is 90
                // again.
                if (angle > 179) { angle += 180f; }
                this.textTransform.transform.Rotate(new Vector3(0, 0, angle));
            }
        }
    }
}
