/*
 * Draws window moulds on the minimap, one WindowMould2D per side of an opening. Each mould owns a
 * GameObject and a Vectrosity line. Static helpers create, refresh, highlight and destroy both
 * moulds through `opening.oSides` indices 0 and 1. HighlightVectorLine switches a line between its
 * normal colour and the shared highlight colour.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
    /// <summary>
    /// Show and Hide act only on a real state change, so repeated calls do not recolour the line.
    /// </summary>
    internal class HighlightVectorLine : IHighlight
    {
        private Color color;

        public bool isHighlighted { get; private set; }
        private VectorLine line;

        public HighlightVectorLine(VectorLine line, Color originalColor)
        {
            color = originalColor;
            this.line = line;
        }

        public void Hide()
        {
            if (!isHighlighted)
                return;

            isHighlighted = false;
            line.SetColor(color);
        }

        public void Show()
        {
            if (isHighlighted)
                return;

            isHighlighted = true;
            line.SetColor(HighlightFinalize.sharedColor);
        }

        /// <summary>
        /// Changes only the colour that Hide restores; the line keeps its current colour until
        /// then.
        /// </summary>
        public void SetColor(Color color) => this.color = color;
    }

    public sealed class WindowMould2D : ViewBuilder
    {
        private GameObject _createdView;

        public override GameObject createdView => _createdView;

        private Transform followedParent;
        private OpeningSide side;
        private VectorLine line;
        private Camera viewingCamera;

        public WindowMould2D(OpeningSide side) => this.side = side;

        public IHighlight highlight { get; private set; }
        private HighlightVectorLine highlightVectorLine;

        private static readonly List<Vector3> EMPTY = new List<Vector3>();

        /// <summary>
        /// Skips non-window openings and area mode. Parent and camera are set after Create but
        /// before Update, because Refresh reads both.
        /// </summary>
        public static void CreateMoulds(Opening opening, Transform parent, Camera camera)
        {
            if (!opening.isWindow) return;

            if (MainSystem.shared.areaMode)
                return;

            var mould1 = GetMould(opening, 0);
            mould1.Create();
            
            var mould2 = GetMould(opening, 1);
            mould2.Create();

            mould2.followedParent = mould1.followedParent = parent;
            mould2.viewingCamera = mould1.viewingCamera = camera;

            Update(opening);
        }

        /// <summary>
        /// Does nothing when the view already exists; the line starts with no points, and its layer
        /// depends on sketch mode.
        /// </summary>
        public override void Create()
        {
            if (createdView != null)
                return;

            _createdView = new GameObject("MouldSide" + side.sideIndex);
            line = new VectorLine("MouldLine" + side.sideIndex, EMPTY, 1f, LineType.Continuous, Joins.Fill);
            line.layer = _createdView.layer = MainSystem.shared.sketchMode ? UnityLayer.Sketch : UnityLayer.Preview2DOnly;

            var originalColor = MainSystem.userPrefs.defaultWallLineColour;

            line.color = originalColor;
            highlight = new HighlightVectorLine(line, originalColor);
            highlightVectorLine = highlight as HighlightVectorLine;
            // The line is drawn relative to the created object's transform.
            line.drawTransform = _createdView.transform;
        }

        public static void Highlight(Opening opening, bool state)
        {
            // Openings without sides have no moulds to highlight.
            if (!opening.HasSides) return;

            IHighlight s1 = GetMould(opening, 0).highlight;
            IHighlight s2 = GetMould(opening, 1).highlight;

            if (state)
            {
                s1.Show();
                s2.Show();
            }

            else
            {
                s1.Hide();
                s2.Hide();
            }
        }

        public static void Update(Opening opening)
        {
            GetMould(opening, 0).Refresh();
            GetMould(opening, 1).Refresh();
        }

        /// <summary>
        /// Expects `oSides` to hold both sides, each with its mould set.
        /// </summary>
        private static WindowMould2D GetMould(Opening opening, int side) => opening.oSides[side].mould2D;

        public static void DestroyMoulds(WindowReference window)
        {
            if (window == null) return;
            DestroyMoulds(window.opening);
        }

        public static void DestroyMoulds(Opening opening)
        {
            if (opening == null) return;
            if (!opening.HasSides) return;
            
            GetMould(opening, 0).Destroy();
            GetMould(opening, 1).Destroy();
        }

        public override void Destroy()
        {
            VectorLine.Destroy(ref line);
            // Once destroyed, `createdView` compares equal to null, so later Refresh calls return
            // early.
            Object.DestroyImmediate(createdView);
        }

        /// <summary>
        /// Moves the view onto the followed parent and re-reads the layer and the side's vertices.
        /// Null vertices hide the line; otherwise it is recoloured and drawn with the viewing
        /// camera.
        /// </summary>
        public override void Refresh()
        {
            if (createdView == null) return;
            createdView.transform.position = followedParent.position;
            line.layer = createdView.layer = MainSystem.shared.sketchMode ? UnityLayer.Sketch : UnityLayer.Preview2DOnly;
            var points = side.PopulateMouldVertices();
            if (line == null)
                return;

            line.active = points != null;
            if (!line.active) return;

            // Resets the colour Hide restores to the current preference, so a later unhighlight
            // uses the up-to-date colour.
            highlightVectorLine.SetColor(MainSystem.userPrefs.defaultWallLineColour);
            var originalCam = VectorLine.Camera3D;
            // Vectrosity draws 3D lines with one global camera, so it is switched to this mould's
            // camera only for this draw.
            VectorLine.SetCamera3D(viewingCamera);

            line.color = MainSystem.userPrefs.defaultWallLineColour;
            // The vertices are copied into a new list before they are given to the line.
            line.points3 = new List<Vector3>(points);
            line.Draw3D();

            // When no camera was set before, the viewing camera stays set.
            if (originalCam != null)
                VectorLine.SetCamera3D(originalCam);
        }

        public void Hide()
        {
            line.active = false;
        }
    }

}
